/*
 * Serves data-store requests for panel devices. HandleDataRequest switches on the command, reads
 * or updates Device and DeviceConfig rows, and returns the result as JSON. Each panel's settings
 * are stored as a serialized EnrollmentConfig in DeviceConfig.ConfigData, with secret fields
 * encrypted on write by EncryptControllerSecrets and decrypted on read by
 * DecryptControllerSecrets. Lookups, listing and panel creation use the injected context, while
 * the timezone, enable and enroll updates open their own context through
 * quadavanServiceDbContext.CreateDbContext. A PanelData with Id -1 means no panel was found, and
 * it is also what commands that only write send back.
 */
using quadavan.EntityFrameworkCore;
using System.Linq;
using quadavan.Entities;
using quadavan.Services;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using System;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using System.Collections.Generic;

namespace quadavan.DataService
{
    internal class PanelDataHandler
    {
        /// <summary>
        /// Context shared by GetPanelInfo, GetPanelList, GetNextAvailablePanelAddress and the
        /// PanelCreate branch; the other write commands hide it with a local context of the same
        /// name.
        /// </summary>
        quadavanDbContext _db;

        public PanelDataHandler(quadavanDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Builds a PanelData for the first device matching predicate, returning Id -1 when none
        /// matches. Device columns are copied first; config fields and decrypted secrets are added
        /// only when the device has a non-empty config row.
        /// </summary>
        private PanelData GetPanelInfo(System.Linq.Expressions.Expression<Func<Device, bool>> predicate)
        {
            PanelData panelInfo = new PanelData() { Id = -1 };

            var device = _db.Devices.FirstOrDefault(predicate);

            if (device != null)
            {
                panelInfo.Id = device.Id;
                panelInfo.SerialNo = device.Identity;
                panelInfo.DeviceUid = device.DeviceUid;
                panelInfo.DeviceName = device.Name;
                panelInfo.TenantId = device.TenantId;
                panelInfo.Enabled = device.Enabled;
                panelInfo.Type = device.Type;
                // A null Model becomes 0 before the cast to PanelModel.
                panelInfo.Model = (PanelModel)(device.Model ?? 0);

                // Takes the first config row for the device, whatever its SubType, and reads its
                // JSON as an EnrollmentConfig.
                var deviceConfig = _db.DeviceConfigs.FirstOrDefault(c => c.DeviceId == device.Id);
                if (deviceConfig != null && !String.IsNullOrEmpty(deviceConfig.ConfigData))
                {
                    var panelDataSrc = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);

                    panelInfo.CommsType = panelDataSrc.CommsType;
                    panelInfo.NetworkPort = panelDataSrc.NetworkPort;
                    panelInfo.WebAuthServer = panelDataSrc.WebAuthServer;
                    panelInfo.LocationTimezoneId = panelDataSrc.LocationTimezoneId;
                    panelInfo.DisableAutoTimeSync = panelDataSrc.DisableAutoTimeSync;
                    panelInfo.TimezoneIdChanged = panelDataSrc.TimezoneIdChanged;
                    panelInfo.VersionNumber = panelDataSrc.VersionNumber;

                    // A second lookup for the same device's row with SubType 157, read as
                    // UltraSyncOptionsData. It runs only when the first config exists, and a
                    // missing row leaves UltraSyncEnabled at its default.
                    var UltraSyncOptsConfig = _db.DeviceConfigs.FirstOrDefault(c => c.DeviceId == device.Id && c.SubType == 157);
                    if (UltraSyncOptsConfig != null && !String.IsNullOrEmpty(UltraSyncOptsConfig.ConfigData))
                    {
                        var ultraSyncConfig = JsonSerializer.Deserialize<UltraSyncOptionsData>(UltraSyncOptsConfig.ConfigData);
                        if (ultraSyncConfig.InterfaceSettingsData != null)
                        {
                            // Bit0: UltraSyncEnabled
                            panelInfo.UltraSyncEnabled =
                                (ultraSyncConfig.InterfaceSettingsData.Options & 1) != 0;
                        }
                    }

                    // PanelData is passed where an EnrollmentConfig target is expected, so the
                    // stored secrets reach the response as plain text.
                    DecryptControllerSecrets(panelDataSrc, panelInfo);

                }

            }

            return panelInfo;
        }


        /// <summary>
        /// Dispatches on RequestCommand and answers with a JSON string. PanelList returns its own
        /// list JSON; every other branch serializes panelInfo, which stays the Id -1 value for the
        /// timezone, enable and enroll commands, for unknown commands and for lookups that find
        /// nothing.
        /// </summary>
        public async Task<string> HandleDataRequest(DataStoreMsg request)
        {
            var panelInfo = new PanelData { Id = -1 };

            switch (request.RequestCommand)
            {
                case DataRequestCommand.PanelTimezone:
                    {
                        var panelTimezoneInfo = JsonSerializer.Deserialize<PanelTimezoneMsg>(request.DataInfo);

                        // A fresh context is created and disposed within this case; the local name
                        // hides the field for the block.
                        using var _db = quadavanServiceDbContext.CreateDbContext();
                        {

                            // A panel with no config row, or an empty one, is left untouched and
                            // nothing is saved.
                            var deviceConfig = _db.DeviceConfigs.FirstOrDefault(x => x.DeviceId == panelTimezoneInfo.PanelId);
                            if (deviceConfig != null && !String.IsNullOrEmpty(deviceConfig.ConfigData))
                            {
                                var enrollmentConfig = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);

                                // only update the timezone if the controller does not support it as it could break panel functionality
                                if (enrollmentConfig.TimezoneIdChanged == null || enrollmentConfig.TimezoneIdChanged == false)
                                {
                                    enrollmentConfig.LocationTimezoneId = panelTimezoneInfo.TimezoneProtocolId;
                                }
                                // The flag is cleared on every request, so a true flag skips only
                                // one timezone update: with the flag true the stored id is kept
                                // and the flag becomes false, and the next request then writes
                                // TimezoneProtocolId.
                                enrollmentConfig.TimezoneIdChanged = false;

                                deviceConfig.ConfigData = JsonSerializer.Serialize(enrollmentConfig);
                                _db.DeviceConfigs.Update(deviceConfig);
                                _db.SaveChanges();
                            }
                        }
                    }
                    break;
                case DataRequestCommand.PanelInfoBySN:
                    {
                        // Deleted devices are excluded, so a serial number shared with deleted
                        // records finds only a live one.
                        panelInfo = GetPanelInfo(x => x.Identity == request.DataInfo && !x.IsDeleted);
                        
                    }
                    break;
                case DataRequestCommand.PanelInfoById:
                    {
                        int id;
                        // Non-numeric DataInfo leaves panelInfo at Id -1.
                        if (!int.TryParse(request.DataInfo, out id))
                        {
                            break;
                        }

                        // Unlike the serial lookup, this predicate does not exclude deleted
                        // devices.
                        panelInfo = GetPanelInfo(x => x.Id == id);
                    }
                    break;
                case DataRequestCommand.PanelList:
                    return GetPanelList(request.DataInfo);
                case DataRequestCommand.PanelEnableDisable:
                    {
                        var requestInfo = JsonSerializer.Deserialize<PanelEnableDisableMsg>(request.DataInfo);

                        using var _db = quadavanServiceDbContext.CreateDbContext();
                        // An unknown PanelId writes nothing and still returns the Id -1 value.
                        var panel = _db.Devices.FirstOrDefault(x => x.Id == requestInfo.PanelId);

                        if (panel != null)
                        {
                            panel.Enabled = requestInfo.EnableOrDisble;

                            _db.Devices.Update(panel);
                            _db.SaveChanges();
                        }
                        
                    }
                    break;
                
                case DataRequestCommand.PanelEnroll:
                    var requestEnrollInfo = JsonSerializer.Deserialize<PanelEnrollMsg>(request.DataInfo);

                    using (var _db = quadavanServiceDbContext.CreateDbContext())
                    {
                        var panel = _db.Devices.FirstOrDefault(x => x.Id == requestEnrollInfo.PanelId);

                        if (panel != null)
                        {
                            // The model enum is stored in Device as a short.
                            panel.Model = (short)requestEnrollInfo.Model;
                            _db.Devices.Update(panel);

                            // If new controller does not support expanders, remove child expanders
                            if (requestEnrollInfo.Model < PanelModel.HSP3003)
                            {
                                // Depends on PanelModel ordering: every model whose value is below
                                // HSP3003 triggers removal of the panel's Expander children. This
                                // deletion is saved at once, before the config is touched.
                                _db.Devices.RemoveRange(_db.Devices.Where(x => x.ParentId == panel.Id && x.Type == DeviceType.Expander));
                                _db.SaveChanges();
                            }
                           
                            var deviceConfig = _db.DeviceConfigs.FirstOrDefault(x => x.DeviceId == requestEnrollInfo.PanelId);
                            if (deviceConfig != null && !String.IsNullOrEmpty(deviceConfig.ConfigData))
                            {
                                var panelDataSrc = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);

                                // Only the new encryption key is encrypted here; the other secrets
                                // in ConfigData keep their existing ciphertext because the JSON is
                                // read and rewritten without decrypting.
                                panelDataSrc.EncryptionKey = CryptoPrivate.Encrypt(requestEnrollInfo.EncryptionKey);
                                panelDataSrc.UserCapacity = requestEnrollInfo.UserCapacity;
                                panelDataSrc.VersionNumber = requestEnrollInfo.VersionNumber;

                                deviceConfig.ConfigData = JsonSerializer.Serialize(panelDataSrc);
                                _db.DeviceConfigs.Update(deviceConfig);
                            }

                            // Saves the model change even when there is no config row to update.
                            _db.SaveChanges();
                            // The device cache is cleared by DeviceUid only after the save, so
                            // anything reloaded afterwards sees the new model and config.
                            await EventServiceClient.ClearDeviceCacheAsync(panel.DeviceUid);
                        }
                    }
                    break;
                case DataRequestCommand.PanelCreate:
                    {
                        // The request body is itself a PanelData, carrying plain secrets.
                        var requestInfo = JsonSerializer.Deserialize<PanelData>(request.DataInfo);

                        panelInfo = GetPanelInfo(x => x.Identity == requestInfo.SerialNo && !x.IsDeleted);
                        // A live panel with this serial is returned as found; only when the lookup
                        // yields -1 is a new panel created.
                        if (panelInfo.Id == -1)
                        {
                            // The device insert, its DeviceUid rewrite and the config insert
                            // commit together; an exception before Commit leaves the transaction
                            // uncommitted when the using block disposes it.
                            using (var transaction = _db.Database.BeginTransaction())
                            {
                                // The tenant id comes from the first device of type Tenant, or
                                // stays null when there is none.
                                var tenant = _db.Devices.FirstOrDefault(x => x.Type == DeviceType.Tenant);
                                int? tenantId = tenant?.TenantId;

                                // DeviceUid is first set to the serial number and replaced after
                                // the insert; Address is the lowest free panel address from
                                // GetNextAvailablePanelAddress.
                                var panelInfoFinal = new Device()
                                {
                                    Identity = requestInfo.SerialNo,
                                    DeviceUid = requestInfo.SerialNo,
                                    Name = requestInfo.DeviceName,
                                    Enabled = requestInfo.Enabled,
                                    Type = requestInfo.Type,
                                    TenantId = tenantId,
                                    SiteId = 1,
                                    Address = GetNextAvailablePanelAddress(),
                                };

                                // An Undefined model leaves the Model column unset instead of
                                // storing that enum value.
                                if(requestInfo.Model != PanelModel.Undefined)
                                {
                                    panelInfoFinal.Model = (short)requestInfo.Model;
                                }
                                _db.Devices.Add(panelInfoFinal);
                                // This save produces the generated Id that BuildDeviceUid needs on
                                // the next step.
                                _db.SaveChanges();

                                // The uid is built with DeviceType.ZKTecoPanel whatever Type the
                                // request carried.
                                panelInfoFinal.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ZKTecoPanel, 0, panelInfoFinal.Id);
                                _db.Devices.Update(panelInfoFinal);
                                _db.SaveChanges();

                                var panelConfigFinal = new EnrollmentConfig()
                                {
                                    CommsType = requestInfo.CommsType,
                                    AuthenticationType = requestInfo.AuthenticationType,
                                    CommandTimeout = requestInfo.CommandTimeout,
                                    EncryptionKey = requestInfo.EncryptionKey,
                                    EncryptionType = requestInfo.EncryptionType,
                                    HeartbeatInterval = requestInfo.HeartbeatInterval,
                                    LocationTimezoneId = requestInfo.LocationTimezoneId,
                                    NetworkPort = requestInfo.NetworkPort,
                                    SecurityPassword = requestInfo.SecurityPassword,
                                    UltraSyncPasscode = requestInfo.UltraSyncPasscode,
                                    UserName = requestInfo.UserName,
                                    UserPassword = requestInfo.UserPassword,
                                    WebAuthServer = requestInfo.WebAuthServer,
                                    DisableAutoTimeSync = requestInfo.DisableAutoTimeSync,
                                    VersionNumber = requestInfo.VersionNumber,
                                };

                                // Encrypts the four secret fields in place before they are
                                // serialized into ConfigData.
                                EncryptControllerSecrets(panelConfigFinal);

                                // The config row takes the device's tenant and links to it by the
                                // new Id.
                                var panelConfigData = new DeviceConfig()
                                {
                                    ConfigData = JsonSerializer.Serialize(panelConfigFinal),
                                    TenantId = panelInfoFinal.TenantId,
                                    DeviceId = panelInfoFinal.Id,
                                };
                                _db.DeviceConfigs.Add(panelConfigData);
                                _db.SaveChanges();

                                transaction.Commit();

                                // The response echoes the request with its plain secrets and the
                                // new Id. Its DeviceUid and TenantId are the stored values built
                                // above.
                                panelInfo = requestInfo;
                                panelInfo.Id = panelInfoFinal.Id;
                                panelInfo.DeviceUid = panelInfoFinal.DeviceUid;
                                panelInfo.TenantId = panelInfoFinal.TenantId;

                            }
                        }
                    }
                    break;
            }

            // Every branch that breaks out of the switch is serialized here.
            return JsonSerializer.Serialize(panelInfo);
        }

        /// <summary>
        /// Lists ZKTecoPanel devices that have at least one config row, filtered by comms type and
        /// optionally by enabled state, and returns them as a JSON array of PanelData.
        /// </summary>
        string GetPanelList(string dataInfo)
        {

            var filterData = JsonSerializer.Deserialize<GetPanelListFilter>(dataInfo);
            var query = _db.Devices.Where(p => p.DeviceConfigs.Count > 0 && p.Type == DeviceType.ZKTecoPanel)
            .Select(p =>
            new
            {
                Id = p.Id,
                Name = p.Name,
                TenantId = p.TenantId,
                Identity = p.Identity,
                Enabled = p.Enabled,
                DeviceConfigs = p.DeviceConfigs,
            });

            var panels = new List<PanelData>();
            // When nothing matches, the empty list serializes to "[]".
            if (query.Any())
            {
                var points = query.ToArray();

                foreach (var point in points)
                {
                    // Only the first config row is read; the Count > 0 filter means there is one
                    // to read.
                    var dataSource = point.DeviceConfigs.FirstOrDefault().ConfigData;
                    if (!string.IsNullOrEmpty(dataSource))
                    {
                        var panelDataSrc = JsonSerializer.Deserialize<EnrollmentConfig>(dataSource);
                        // A filter value of 0xFF matches any comms type; any other value keeps
                        // only panels whose stored CommsType equals it.
                        if (panelDataSrc.CommsType == filterData.ControllerCommsType || (int)filterData.ControllerCommsType == 0xFF)
                        {
                            // Any panel whose Enabled is not true is skipped, but only when
                            // OnlyEnabledRecord is true.
                            if (filterData.OnlyEnabledRecord == true)
                                if (point.Enabled != true)
                                    continue;

                            PanelData panelInfo = new PanelData()
                            {
                                Id = point.Id,
                                SerialNo = point.Identity,
                                DeviceName = point.Name,
                                TenantId = point.TenantId,
                                CommsType = panelDataSrc.CommsType,
                                NetworkPort = panelDataSrc.NetworkPort,
                                WebAuthServer = panelDataSrc.WebAuthServer,
                            };


                            // Secrets are decrypted into the listed item, so the list carries them
                            // as plain text.
                            DecryptControllerSecrets(panelDataSrc, panelInfo);
                            panels.Add(panelInfo);
                        }
                    }
                }
            }

            return JsonSerializer.Serialize(panels);
        }

        /// <summary>
        /// Returns the smallest positive address not held by any ZKTecoPanel or ZKTecoCitrus
        /// device; for example used addresses 1, 2 and 4 give 3, and an empty table gives 1.
        /// </summary>
        private int GetNextAvailablePanelAddress()
        {
            List<int> usedAddresses = _db.Devices
                .Where(dev => (dev.Type == DeviceType.ZKTecoPanel || dev.Type == DeviceType.ZKTecoCitrus) && dev.Address != null)
                .Select(dev => dev.Address.Value)
                .ToList();

            // Except yields lazily and FirstOrDefault stops at the first gap, so the range is
            // walked only up to that gap; duplicate used addresses make no difference.
            int nextAvailableAddress = Enumerable.Range(1, int.MaxValue)
                .Except(usedAddresses)
                .FirstOrDefault();

            return nextAvailableAddress;
        }

        /// <summary>
        /// Decrypts each non-null secret from the source and writes it to the target; a null source
        /// secret leaves the target's value unchanged. Source and target may be the same object.
        /// </summary>
        public static void DecryptControllerSecrets(EnrollmentConfig panelDataSrc, EnrollmentConfig panelDataTgt)
        {
            if (panelDataSrc.UserPassword != null)
            {
                panelDataTgt.UserPassword = CryptoPrivate.DecryptCypherText(panelDataSrc.UserPassword);
            }
            if (panelDataSrc.UltraSyncPasscode != null)
            {
                panelDataTgt.UltraSyncPasscode = CryptoPrivate.DecryptCypherText(panelDataSrc.UltraSyncPasscode);
            }
            if (panelDataSrc.SecurityPassword != null)
            {
                panelDataTgt.SecurityPassword = CryptoPrivate.DecryptCypherText(panelDataSrc.SecurityPassword);
            }
            if (panelDataSrc.EncryptionKey != null)
            {
                panelDataTgt.EncryptionKey = CryptoPrivate.DecryptCypherText(panelDataSrc.EncryptionKey);
            }
        }

        /// <summary>
        /// Decrypts the four secrets in place on a single config.
        /// </summary>
        public static void DecryptPanelSecrets(EnrollmentConfig panelDataSrc)
        {
            DecryptControllerSecrets(panelDataSrc, panelDataSrc);
        }

        /// <summary>
        /// Encrypts each non-null secret in place, so it expects plain values; calling it on an
        /// already encrypted config would encrypt the ciphertext again.
        /// </summary>
        public static void EncryptControllerSecrets(EnrollmentConfig panelData)                                   
        {
            if (panelData.UserPassword != null)
            {
                panelData.UserPassword = CryptoPrivate.Encrypt(panelData.UserPassword);
            }
            if (panelData.UltraSyncPasscode != null)
            {
                panelData.UltraSyncPasscode = CryptoPrivate.Encrypt(panelData.UltraSyncPasscode);
            }
            if (panelData.SecurityPassword != null)
            {
                panelData.SecurityPassword = CryptoPrivate.Encrypt(panelData.SecurityPassword);
            }
            if (panelData.EncryptionKey != null)
            {
                panelData.EncryptionKey = CryptoPrivate.Encrypt(panelData.EncryptionKey);
            }
        }

    }
}
