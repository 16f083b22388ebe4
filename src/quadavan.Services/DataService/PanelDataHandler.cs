/*
 * Serves panel data requests against the device store, answering each one with a JSON string.
 * HandleDataRequest dispatches on the request command. Lookups go through GetPanelInfo or
 * GetPanelList, which build PanelData from the Device row and its JSON EnrollmentConfig. Add,
 * EnableDisable and UpdateTimezone write through a freshly created context. UpdateData inserts a
 * new panel with its config through the injected context. Secrets are encrypted before being
 * stored and decrypted on the way out, by the static helpers at the end.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Abp.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.DataService;

class PanelDataHandler
{
    /// <summary>
    /// Injected context used by lookups, listing, address allocation and the UpdateData insert; the
    /// Add, EnableDisable and UpdateTimezone commands open their own context instead.
    /// </summary>
    private quadavanDbContext _db;
    public PanelDataHandler(quadavanDbContext db)
    {
        _db = db;        
    }

    /// <summary>
    /// Returns a PanelData with Id -1 when no device matches, so callers test Id rather than null.
    /// Config-derived fields and decrypted secrets are filled only when the device's first
    /// DeviceConfig row has non-empty ConfigData.
    /// </summary>
    private PanelData GetPanelInfo(Expression<Func<Device, bool>> predicate)
    {
        PanelData panelData = new PanelData { Id = -1 };
        Device? device = _db.Devices.FirstOrDefault(predicate);

        if (device != null)
        {
            panelData.Id = device.Id;
            panelData.SerialNo = device.Identity!;
            panelData.DeviceUid = device.DeviceUid;
            panelData.DeviceName = device.Name;
            panelData.TenantId = device.TenantId;
            panelData.Enabled = device.Enabled;
            // A null Model is cast from 0.
            panelData.Model = (PanelModel)(device.Model ?? 0);
            panelData.Type = device.Type;
            // Takes whichever config row of the device comes first, with no sub-type filter, and
            // reads it as an EnrollmentConfig.
            var deviceConfig = _db.DeviceConfigs.FirstOrDefault(c => c.DeviceId == device!.Id);

            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData!))
            {
                var config = JsonSerializer.Deserialize<EnrollmentConfig>(deviceConfig.ConfigData);
                panelData.CommsType = config!.CommsType;
                panelData.NetworkPort = config.NetworkPort;
                panelData.WebAuthServer = config.WebAuthServer;
                panelData.LocationTimezoneId = config.LocationTimezoneId;
                panelData.DisableAutoTimeSync = config.DisableAutoTimeSync;
                panelData.TimezoneIdChanged = config.TimezoneIdChanged;
                panelData.VersionNumber = config.VersionNumber;

                // Load UltraSync settings
                var ultraSyncConfig = _db.DeviceConfigs.FirstOrDefault(c =>
                    c.DeviceId == device.Id &&
                    c.SubType == (int)DeviceSubTypes.PanelUltraSyncOptions);

                if (ultraSyncConfig != null && !string.IsNullOrEmpty(ultraSyncConfig.ConfigData))
                {
                    var ultraSyncOptions = JsonSerializer.Deserialize<UltraSyncOptionsData>(
                        ultraSyncConfig.ConfigData);
                    if (ultraSyncOptions!.InterfaceSettingsData is not null)
                    {
                        // Bit test: the flag is true when the Options bits share any bit with the
                        // enabled mask, whatever the other bits hold.
                        panelData.UltraSyncEnabled =
                            (ultraSyncOptions.InterfaceSettingsData.Options &
                            (int)DeviceSettings.PanelUltraSyncEnabled) != 0;
                    }
                }

                // PanelData is passed as the target EnrollmentConfig, so the plaintext secrets
                // land directly on the returned object.
                DecryptControllerSecrets(config, panelData);
            }
        }
        return panelData;
    }

    /// <summary>
    /// Every command except GetList falls through to serialize panelData. Add, EnableDisable and
    /// UpdateTimezone therefore return the Id -1 placeholder even when they succeed.
    /// </summary>
    public async Task<string> HandleDataRequest(DataStoreMsg request)
    {
        PanelData panelData = new PanelData { Id = -1 };

        switch (request.RequestCommand)
        {
            case DataRequestCommand.GetById:
                // A non-numeric DataInfo skips the lookup, and the result keeps Id -1.
                if (int.TryParse(request.DataInfo, out int id))
                {
                    panelData = this.GetPanelInfo((x) => x.Id == id);
                }
                break;

            case DataRequestCommand.GetBySerial:
                // Deleted devices are excluded here, but GetById does not exclude them.
                panelData = this.GetPanelInfo((x) => x.Identity == request.DataInfo && !x.IsDeleted);
                break;

            case DataRequestCommand.GetList:
                return this.GetPanelList(request.DataInfo);

            case DataRequestCommand.Add:
                // DataInfo is expected to hold a serialized PanelEnrollMsg. The model, the
                // encryption key, the user capacity and the version number are written onto an
                // already existing device. An unknown PanelId changes nothing.
                PanelEnrollMsg enrollMsg = JsonSerializer.Deserialize<PanelEnrollMsg>(request.DataInfo)!;
                using (quadavanDbContext v2Db = quadavanServiceDbContext.CreateDbContext())
                {
                    var device = v2Db.Devices.FirstOrDefault(x => x.Id == enrollMsg.PanelId);
                    if (device is not null)
                    {
                        device.Model = (short)enrollMsg.Model;
                        v2Db.Devices.Update(device);

                        // Remove V1 devices
                        if (enrollMsg.Model < PanelModel.LCME_LCM501)
                        {
                            v2Db.Devices.RemoveRange(v2Db.Devices.Where(x => x.ParentId == device.Id && x.Type == DeviceType.VirtualLcm));
                            // This first save commits the model change together with the removal
                            // of the child VirtualLcm devices, before the config is touched.
                            v2Db.SaveChanges();
                        }

                        var config = v2Db.DeviceConfigs.FirstOrDefault(x => x.DeviceId == enrollMsg.PanelId);
                        if (config is not null && !string.IsNullOrEmpty(config.ConfigData))
                        {
                            var enrollmentConfig = JsonSerializer.Deserialize<EnrollmentConfig>(config.ConfigData!);
                            // The incoming key is plaintext and is encrypted before being stored;
                            // GetPanelInfo decrypts it again on read.
                            enrollmentConfig!.EncryptionKey = CryptoPrivate.Encrypt(enrollMsg.EncryptionKey);
                            enrollmentConfig.UserCapacity = enrollMsg.UserCapacity;
                            enrollmentConfig.VersionNumber = enrollMsg.VersionNumber;
                            config.ConfigData = JsonSerializer.Serialize(enrollmentConfig);
                            v2Db.DeviceConfigs.Update(config);
                        }
                        v2Db.SaveChanges();
                        // Runs only after SaveChanges, so the cleared cache entry is rebuilt from
                        // the stored data.
                        await EventServiceClient.ClearDeviceCacheAsync(device.DeviceUid);
                    }
                }
                break;

            case DataRequestCommand.EnableDisable:
                PanelEnableDisableMsg requestInfo = JsonSerializer.Deserialize<PanelEnableDisableMsg>(request.DataInfo)!;
                using (quadavanDbContext v2Db = quadavanServiceDbContext.CreateDbContext())
                {
                    Device? device = v2Db.Devices.FirstOrDefault(x => x.Id == requestInfo.PanelId);
                    if (device != null)
                    {
                        // Only the Enabled column changes; an unknown PanelId is ignored.
                        device.Enabled = requestInfo.EnableOrDisble;
                        v2Db.Devices.Update(device);
                        v2Db.SaveChanges();
                    }
                }
                break;
            case DataRequestCommand.UpdateTimezone:
                PanelTimezoneMsg tzInfo = JsonSerializer.Deserialize<PanelTimezoneMsg>(request.DataInfo)!;

                using (quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
                {
                    var configData = db.DeviceConfigs.FirstOrDefault(x => x.DeviceId == tzInfo.PanelId);
                    if (configData is not null && !string.IsNullOrEmpty(configData!.ConfigData!))
                    {
                        var deviceConfig = JsonSerializer.Deserialize<EnrollmentConfig>(configData.ConfigData!)!;
                        // A stored flag of true keeps the current timezone for this one request.
                        // The flag is then reset to false, so the next update applies. Example:
                        // flag true with stored id 5 and incoming 7 leaves 5 and sets the flag to
                        // false; a later request with 7 stores 7.
                        if (deviceConfig.TimezoneIdChanged is null || deviceConfig.TimezoneIdChanged is false)
                        {
                            deviceConfig.LocationTimezoneId = tzInfo.TimezoneProtocolId;
                        }
                        deviceConfig.TimezoneIdChanged = false;
                        configData.ConfigData = JsonSerializer.Serialize(deviceConfig);
                        db.DeviceConfigs.Update(configData);
                        db.SaveChanges();
                    }
                }
                break;
            case DataRequestCommand.UpdateData:
                PanelData info = JsonSerializer.Deserialize<PanelData>(request.DataInfo)!;

                // A panel with this serial that is not deleted is returned as stored, and nothing
                // in the request is applied to it. Only an unknown serial creates a new device.
                panelData = this.GetPanelInfo(x => x.Identity == info.SerialNo && !x.IsDeleted);
                if (panelData.Id == -1) // Specified panel serial is not present
                {
                    // The transaction spans all three SaveChanges calls. If anything throws before
                    // Commit, disposing it leaves no half-created device or config behind.
                    using var dtx = _db.Database.BeginTransaction();

                    var smcEntity = _db.Devices.FirstOrDefault(x => x.Type == DeviceType.SmartController);
                    // The tenant is copied from the first SmartController device found, or left
                    // null when there is none.
                    int? tenantId = smcEntity?.TenantId;

                    //Create device entity
                    var device = new Device
                    {
                        Identity = info.SerialNo,
                        DeviceUid = info.SerialNo,
                        Name = info.DeviceName,
                        Enabled = info.Enabled,
                        Type = info.Type,
                        TenantId = tenantId,
                        SiteId = 1,            // For now we are associating all panels to the Head Office site id: 1 on cloud!
                        Address = GetNextAvailablePanelAddress()
                    };
                    // PanelModel.None leaves Model unset, and GetPanelInfo later reads that as 0.
                    if (info.Model != PanelModel.None) device.Model = (short)info.Model;
                    _db.Devices.Add(device);
                    // This save assigns device.Id. The uid is first set to the serial only as an
                    // initial value, then rebuilt from that Id and saved again.
                    _db.SaveChanges();

                    device.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, device.Id);
                    _db.Devices.Update(device);
                    _db.SaveChanges();

                    //Create device Config
                    var ec = new EnrollmentConfig
                    {
                        CommsType = info.CommsType,
                        AuthenticationType = info.AuthenticationType,
                        CommandTimeout = info.CommandTimeout,
                        EncryptionKey = info.EncryptionKey,
                        EncryptionType = info.EncryptionType,
                        HeartbeatInterval = info.HeartbeatInterval,
                        LocationTimezoneId = info.LocationTimezoneId,
                        NetworkPort = info.NetworkPort,
                        SecurityPassword = info.SecurityPassword,
                        UltraSyncPasscode = info.UltraSyncPasscode,
                        UserName = info.UserName,
                        UserPassword = info.UserPassword,
                        WebAuthServer = info.WebAuthServer,
                        DisableAutoTimeSync = info.DisableAutoTimeSync,
                        VersionNumber = info.VersionNumber
                    };
                    // Encrypts the config's secrets in place, so the serialized ConfigData never
                    // holds them in plaintext.
                    PanelDataHandler.EncryptControllerSecrets(ec);

                    var newConfig = new DeviceConfig()
                    {
                        ConfigData = JsonSerializer.Serialize(ec),
                        TenantId = device.TenantId,
                        DeviceId = device.Id
                    };
                    _db.DeviceConfigs.Add(newConfig);

                    _db.SaveChanges();
                    dtx.Commit();

                    // The response echoes the request's own values, secrets in plaintext, with
                    // only Id replaced by the new key.
                    panelData = info;
                    panelData.Id = device.Id;
                }
                break;
        }

        return JsonSerializer.Serialize(panelData);
    }

    /// <summary>
    /// Returns a JSON array of panels of type Panel that have at least one config, filtered by
    /// comms type and optionally by enabled state. An empty result serializes as an empty array.
    /// </summary>
    private string GetPanelList(string dataInfo)
    {
        var filter = JsonSerializer.Deserialize<GetPanelListFilter>(dataInfo);
        var panels = _db.Devices.Where(p => p.DeviceConfigs.Count > 0 && p.Type == DeviceType.Panel)
            .Select(p => new
            {
                Id = p.Id,
                Name = p.Name,
                p.TenantId,
                p.Identity,
                p.Enabled,
                p.DeviceConfigs
            });

        var list = new List<PanelData>();
        if (panels.Any())
        {
            // ToArray runs the projection query once. The Any call above is a separate query.
            foreach (var p in panels.ToArray())
            {
                // Only the first config row of each panel is read; a panel whose first row is
                // empty is skipped.
                var configData = p.DeviceConfigs.FirstOrDefault()!.ConfigData!;

                if (!string.IsNullOrEmpty(configData))
                {
                    var config = JsonSerializer.Deserialize<EnrollmentConfig>(configData);
                    // A filter value of CommsType.All admits every panel regardless of its stored
                    // comms type.
                    if (config!.CommsType == filter!.ControllerCommsType || filter.ControllerCommsType == CommsType.All)
                    {
                        // Enabled is compared with true, so a null Enabled counts as disabled and
                        // is skipped when only enabled records are requested.
                        if (filter!.OnlyEnabledRecord && p.Enabled != true)
                            continue;

                        var panelData = new PanelData
                        {
                            Id = p.Id,
                            SerialNo = p.Identity!,
                            DeviceName = p.Name,
                            TenantId = p.TenantId,
                            CommsType = config!.CommsType,
                            NetworkPort = config.NetworkPort,
                            WebAuthServer = config.WebAuthServer
                        };
                        PanelDataHandler.DecryptControllerSecrets(config, panelData);
                        list.Add(panelData);
                    }
                }
            }
        }
        return JsonSerializer.Serialize(list);
    }



    /// <summary>
    /// Returns the lowest positive address not used by any Panel or Puller device; devices with a
    /// null address are ignored. Example: used addresses {1, 2, 4} give 3, and no used addresses
    /// give 1.
    /// </summary>
    private int GetNextAvailablePanelAddress()
    {
        IEnumerable<int> addressList = _db.Devices.Where(dev =>
                                       (dev.Type == DeviceType.Panel || dev.Type == DeviceType.Puller) &&
                                       dev.Address != null).Select(dev => dev.Address!.Value).ToList();

        var r = Enumerable.Range(1, int.MaxValue);
        // Except reads addressList into a set before enumerating the range, and yields lazily.
        // FirstOrDefault therefore stops at the first gap instead of walking the whole range.
        var set = r.Except(addressList);
        // first available free spot
        return set.FirstOrDefault();
    }

    /// <summary>
    /// Copies the decrypted value of each non-null secret from source to target. A null source
    /// secret leaves the target's value untouched. Source and target may be the same object.
    /// </summary>
    public static void DecryptControllerSecrets(EnrollmentConfig panelDataSrc, EnrollmentConfig panelDataTgt)
    {
        if (panelDataSrc.UserPassword is not null)
        {
            panelDataTgt.UserPassword = CryptoPrivate.DecryptCypherText(panelDataSrc.UserPassword);
        }

        if (panelDataSrc.UltraSyncPasscode is not null)
        {
            panelDataTgt.UltraSyncPasscode = CryptoPrivate.DecryptCypherText(panelDataSrc.UltraSyncPasscode);
        }

        if (panelDataSrc.SecurityPassword is not null)
        {
            panelDataTgt.SecurityPassword = CryptoPrivate.DecryptCypherText(panelDataSrc.SecurityPassword);
        }

        if (panelDataSrc.EncryptionKey is not null)
        {
            panelDataTgt.EncryptionKey = CryptoPrivate.DecryptCypherText(panelDataSrc.EncryptionKey);
        }
    }

    // Decrypt given panelData
    public static void DecryptPanelSecrets(EnrollmentConfig panelDataSrc)
    {
        PanelDataHandler.DecryptControllerSecrets(panelDataSrc, panelDataSrc);
    }

    /// <summary>
    /// Encrypts each non-null secret in place. Values are encrypted as they are, so the object must
    /// hold plaintext on entry; a second call would encrypt the ciphertext again.
    /// </summary>
    public static void EncryptControllerSecrets(EnrollmentConfig panelData)
    {
        if (panelData.UserPassword is not null)
        {
            panelData.UserPassword = CryptoPrivate.Encrypt(panelData.UserPassword);
        }

        if (panelData.UltraSyncPasscode is not null)
        {
            panelData.UltraSyncPasscode = CryptoPrivate.Encrypt(panelData.UltraSyncPasscode);
        }

        if (panelData.SecurityPassword is not null)
        {
            panelData.SecurityPassword = CryptoPrivate.Encrypt(panelData.SecurityPassword);
        }

        if (panelData.EncryptionKey is not null)
        {
            panelData.EncryptionKey = CryptoPrivate.Encrypt(panelData.EncryptionKey);
        }
    }
}
