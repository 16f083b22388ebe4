/*
 * Reads DGP (door gateway panel) records from a panel and decides each record's device type from
 * the model code in its packet. It then creates or updates the matching Device and DeviceConfig
 * rows, and finally fetches the extra options for each DGP model through separate retrieve
 * handlers. _retrievedDgps is the shared state. It is cleared at the start of each run and filled
 * by DecodePacket. GetDeviceType reads it for packets without a model, HandleDgpTypeMismatched
 * flags entries in it, and after the base run ExecuteCommandAsync uses it to choose the options
 * handler for each DGP. On NAC panels the per-record path is skipped: a single NAC DGP at address
 * 16 is ensured and its options are fetched directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Domain.Entities.Auditing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.Dgp)]
    [ConfigAttribute(DeviceType.Dgp232)]
    [ConfigAttribute(DeviceType.ControllerV8)]
    [ConfigAttribute(DeviceType.ControllerV8Serial)]
    [ConfigAttribute(DeviceType.NacDgp)]
    [ConfigAttribute(DeviceType.DgpGateway)]
    internal class RetrieveDgpConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// One entry per decoded DGP packet, in decode order. Find returns the first entry for an
        /// address, so a later entry with the same address is never used by the address lookups.
        /// </summary>
        private List<DgpConfig> _retrievedDgps;

        public RetrieveDgpConfig(ICommsConnection commsConnection)
          : base(commsConnection)
        {
            // Marks the replies this handler expects as response packets.
            this._header = GalbevexProtocol.Header.Response;
            this._retrievedDgps = new List<DgpConfig>();
        }

        /// <summary>
        /// Packets whose first byte is 51 carry a model code, and the type is derived from that
        /// code. Other packets are typed by their address. Either way the result falls back to the
        /// base class's type when nothing matches.
        /// </summary>
        protected override DeviceType GetDeviceType(byte[] packet)
        {
            DeviceType deviceType = base.GetDeviceType(packet);
            if (TcUtility.GetByte(packet, 0, (byte) 0) == (byte) 51)
            {
                int index = 4;
                // The model is the UInt16 at offset 4, the same bytes DecodePacket reads after the
                // one-byte flags at offset 3.
                DgpModel dgpModel = (DgpModel) TcUtility.GetUInt16(packet, ref index);
                switch (dgpModel)
                {
                    case DgpModel.StdDgp:
                    case DgpModel.StdEth:
                    case DgpModel.StdMdm:
                    case DgpModel.StdRS485:
                    case DgpModel.StdHS:
                    // An Unknown model is treated as a standard DGP rather than as a NAC DGP.
                    case DgpModel.Unknown:
                        deviceType = DeviceType.Dgp;
                        break;
                    case DgpModel.StdRS232:
                        deviceType = DeviceType.Dgp232;
                        break;
                    case DgpModel.V8Eth:
                    case DgpModel.V8Mdm:
                        deviceType = DeviceType.ControllerV8;
                        break;
                    case DgpModel.V8RS485:
                        deviceType = DeviceType.ControllerV8Serial;
                        break;
                    // Any model not listed above, including the NAC models, is typed as NacDgp.
                    default:
                        deviceType = DeviceType.NacDgp;
                        break;
                }
                // Kept so that StoreRecord can write the model onto a new or updated Device.
                this._model = new short?((short) dgpModel);
            }
            else
            {
                // Address 16 is typed as Controller. Any other address takes the type of the first
                // DGP already decoded with that address, and keeps the base type if none has been
                // decoded.
                ushort address = TcUtility.GetUInt16(packet, 0);
                if (address == (ushort) 16)
                    deviceType = DeviceType.Controller;
                else if (this._retrievedDgps.Find((Predicate<DgpConfig>) (x => (int) x.Address == (int) address)) is DgpConfig retrievedDgp)
                    deviceType = retrievedDgp.DeviceType;
            }
            return deviceType;
        }

        /// <summary>
        /// Deletes the DGPs under this controller whose addresses are in _requestList, together
        /// with the door devices derived from each DGP's address. Nothing happens when the list is
        /// empty.
        /// </summary>
        protected override void RemoveRequestListNotInPanel()
        {
            if (this._requestList.Count <= 0)
                return;
            // The type filter is an enum range, so it covers every DeviceType value whose ordinal
            // lies between Dgp and NacDgp.
            Device[] array = this._dbContext.Devices.Where<Device>((x => x.Type >= DeviceType.Dgp && x.Type <= DeviceType.NacDgp && x.ParentId == (int?) this._controllerData.Id && x.Address.HasValue && this._requestList.Contains(x.Address.Value))).ToArray<Device>();
            List<string> strList = ((IEnumerable<Device>) array).Select<Device, string>((Func<Device, string>) (x => x.DeviceUid)).ToList<string>();
            // Map references are removed before the transaction starts, so they are not undone if
            // the later deletes roll back.
            this.DeleteMapReferences(strList);
            using (IDbContextTransaction activeTransaction = this._dbContext.Database.BeginTransaction())
            {
                foreach (Device device in array)
                {
                    switch (device.Type)
                    {
                        case DeviceType.ControllerV8:
                        case DeviceType.ControllerV8Serial:
                            // Each DGP address owns four door numbers starting at 17. For example,
                            // address 2 gives doors 21 to 24.
                            int startDoorNo = (device.Address.Value - 1) * 4 + 17;
                            int endDoorNo = startDoorNo + 3;
                            IQueryable<Device> doors = this._dbContext.Devices.Where<Device>((x => (x.Type == DeviceType.V8Door || x.Type == DeviceType.V8SecondaryDoor) && x.ParentId == device.ParentId && x.Address >= (int?) startDoorNo && x.Address <= (int?) endDoorNo));
                            if (doors.ToArray<Device>().Length != 0)
                                this._dbContext.RemoveRange(doors.ToArray<Device>());
                            break;
                        case DeviceType.Dgp232:
                            int startDoorNo1 = (device.Address.Value - 1) * 4 + 17;
                            // A Dgp232 uses only the first two of its four slots. Address 2 gives
                            // doors 21 and 22.
                            int endDoorNo1 = startDoorNo1 + 1;
                            IQueryable<Device> doors1 = this._dbContext.Devices.Where<Device>((x => (x.Type == DeviceType.Dgp232Door || x.Type == DeviceType.Dgp232SecondaryDoor) && x.ParentId == device.ParentId && x.Address >= (int?) startDoorNo1 && x.Address <= (int?) endDoorNo1));
                            if (doors1.ToArray<Device>().Length != 0)
                                this._dbContext.RemoveRange(doors1.ToArray<Device>());
                            break;
                        case DeviceType.NacDgp:
                            // A NAC DGP's zone and group devices are removed first, then its
                            // doors.
                            this.DeleteSubDevices(device, DeviceType.DisplayZone);
                            this.DeleteSubDevices(device, DeviceType.ControlZone);
                            this.DeleteSubDevices(device, DeviceType.NacAreaGroup);
                            this.DeleteSubDevices(device, DeviceType.NacExitInputGroup);
                            this.DeleteSubDevices(device, DeviceType.NacExitOutputGroup);
                            this.DeleteSubDevices(device, DeviceType.NacDoorGroup);
                            this.DeleteSubDevices(device, DeviceType.NacAlarmGroup);
                            int num1 = (device.Address.Value - 1) * 4 + 17;
                            int num2 = 4;
                            // If no V8 controller or Dgp232 sits at the next address, the NAC DGP
                            // also claims that address's four slots. For example, address 16
                            // starts at door 77 and covers 77 to 84, or only 77 to 80 when address
                            // 17 is occupied.
                            if (this._dbContext.Devices.FirstOrDefault<Device>((x => x.ParentId == device.ParentId && x.Address == device.Address + (int?) 1 && (x.Type == DeviceType.ControllerV8 || x.Type == DeviceType.ControllerV8Serial || x.Type == DeviceType.Dgp232))) == null)
                                num2 = 8;
                            for (int doorNo = num1; doorNo < num1 + num2; ++doorNo)
                            {
                                Device entity = this._dbContext.Devices.FirstOrDefault<Device>((x => (x.Type == DeviceType.NacDoor || x.Type == DeviceType.NacSecondaryDoor) && x.ParentId == device.ParentId && x.Address == (int?) doorNo));
                                if (entity != null)
                                {
                                    // Readers hanging off a door are deleted before the door. Only
                                    // secondary doors also have Wiegand readers removed.
                                    this.DeleteSubDevices(entity, DeviceType.ThirdPartyReader);
                                    if (entity.Type == DeviceType.NacSecondaryDoor)
                                    {
                                        this.DeleteSubDevices(entity, DeviceType.ExtWiegandReader);
                                        this.DeleteSubDevices(entity, DeviceType.WiegandReader);
                                    }
                                    this._dbContext.Remove<Device>(entity);
                                }
                            }
                            break;
                    }
                    this._dbContext.Remove<Device>(device);
                }
                // All removals are saved together and then committed. If an exception occurs
                // before Commit, disposing the transaction rolls the changes back.
                int num = this._dbContext.SaveChanges();
                activeTransaction.Commit();
            }
        }

        /// <summary>
        /// Returns the first failing code, or the base run's code. Options are not fetched for DGPs
        /// whose stored type conflicted with the panel.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            this._retrievedDgps.Clear();
            ErrorCode errorCode = ErrorCode.Success;
            if (TcUtility.IsNACModel(this._controllerData.Model))
            {
                // The lookup by UID makes this step idempotent, so repeated runs do not add a
                // second NAC DGP.
                string uid = UidHelper.BuildDeviceUid(DeviceType.NacDgp, this._controllerData.Id, 16);
                if (this._dbContext.Devices.FirstOrDefault<Device>((Expression<Func<Device, bool>>) (x => x.DeviceUid == uid)) == null)
                {
                    await this._dbContext.Devices.AddAsync(new Device()
                    {
                        Address = new int?(16),
                        Name = "NAC DGP",
                        CreationTime = DateTime.Now,
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.NacDgp, this._controllerData.Id, 16),
                        ParentId = new int?(this._controllerData.Id),
                        Model = new short?(this._controllerData.Model == PanelModel.NetAccess ? (short) 7 : (short) 14),
                        Enabled = new bool?(true),
                        RegionId = this._controllerData.RegionId,
                        SiteId = this._controllerData.SiteId,
                        TenantId = this._controllerData.TenantId,
                        Type = DeviceType.NacDgp
                    });
                    int num = await this._dbContext.SaveChangesAsync();
                }
                // Cleared so that the request list from this run holds no addresses.
                this._requestList.Clear();
                // This in-memory config picks model 14 only for NetAccessModem and 7 otherwise,
                // and that model decides whether the license is fetched.
                errorCode = await this.RetrieveAllNacOptions(new DgpConfig()
                {
                    Address = 16,
                    DeviceType = DeviceType.NacDgp,
                    Mode = NacMode.Online,
                    Model = this._controllerData.Model == PanelModel.NetAccessModem ? 14 : 7
                });
            }
            else
            {
                // Runs the per-record retrieval that fills _retrievedDgps, which is then walked in
                // decode order.
                errorCode = await base.ExecuteCommandAsync();
                foreach (DgpConfig dgpConfig in this._retrievedDgps)
                {
                    if (dgpConfig.MismatchTypeDetected)
                        continue;
                    // Models not listed here have no further options to fetch. The first
                    // failure is kept in errorCode and decides the save event below.
                    ErrorCode optionCode = ErrorCode.Success;
                    switch ((DgpModel) dgpConfig.Model)
                    {
                        case DgpModel.StdEth:
                        case DgpModel.StdRS232:
                            optionCode = await this.RetrieveStdDgpOptions(dgpConfig);
                            break;
                        case DgpModel.NacEth:
                        case DgpModel.NacMdm:
                        case DgpModel.NacRS485:
                            optionCode = await this.RetrieveAllNacOptions(dgpConfig);
                            break;
                        case DgpModel.V8Eth:
                        case DgpModel.V8RS485:
                        case DgpModel.V8Mdm:
                            optionCode = await this.RetrieveV8ControllerOptions(dgpConfig);
                            break;
                    }
                    if (errorCode == ErrorCode.Success)
                        errorCode = optionCode;
                }
            }
            // The save-to-flash event is raised only when every step succeeded.
            if (errorCode == ErrorCode.Success)
                await this.RaiseRetrievingEventAsync(EventCode.SAVE_PROV_TO_FLASH, (object) null);
            return errorCode;
        }

        /// <summary>
        /// Hands off to the RetrieveAllNacOptions handler, starting at this DGP's UID. A missing
        /// handler counts as success, so the caller continues.
        /// </summary>
        private async Task<ErrorCode> RetrieveAllNacOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.RetrieveAllNacOptions, this._commsConnection);
            if (handler != null)
            {
                await handler.SetParameterAsync((object) new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, this._controllerData.Id, (int) dgpConfig.Address),
                    RetrieveLicense = dgpConfig.Model == 14
                });
                return await handler.ExecuteCommandAsync();
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// Same handoff for standard Ethernet and RS232 DGPs. It returns Success when no handler is
        /// registered.
        /// </summary>
        private async Task<ErrorCode> RetrieveStdDgpOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.RetrieveStdDgpOptions, this._commsConnection);
            if (handler == null)
                return ErrorCode.Success;
            await handler.SetParameterAsync((object) new RetrieveDeviceMsg()
            {
                StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, this._controllerData.Id, (int) dgpConfig.Address)
            });
            return await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Same handoff for V8 controllers. It returns Success when no handler is registered.
        /// </summary>
        private async Task<ErrorCode> RetrieveV8ControllerOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(DeviceType.RetrieveV8ControllerOptions, this._commsConnection);
            if (handler == null)
                return ErrorCode.Success;
            await handler.SetParameterAsync((object) new RetrieveDeviceMsg()
            {
                StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, this._controllerData.Id, (int) dgpConfig.Address)
            });
            return await handler.ExecuteCommandAsync();
        }

        /// <summary>
        /// Layout used here: flags byte at offset 3, model UInt16 at offset 4, mode byte at offset
        /// 6. Each call appends to _retrievedDgps and returns the options as JSON for
        /// DeviceConfig.ConfigData.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            DgpConfig dgpConfig = new DgpConfig();
            dgpConfig.Address = this.GetCurrentRecord(packet);
            // GetDeviceType runs here before this record is appended, so its address lookup only
            // sees earlier DGPs.
            dgpConfig.DeviceType = this.GetDeviceType(packet);
            int index = 3;
            dgpConfig.Flags = (short) TcUtility.GetByte(packet, ref index, (byte) 0);
            dgpConfig.Model = (int) TcUtility.GetUInt16(packet, ref index);
            dgpConfig.Mode = (NacMode) TcUtility.GetByte(packet, ref index, (byte) 0);
            this._retrievedDgps.Add(dgpConfig);
            DgpCommonData dgpCommonData = new DgpCommonData();
            dgpCommonData.CommonDgpOptions = new DgpData()
            {
                Flags = (short) dgpConfig.Flags,
                Model = (int) dgpConfig.Model,
                Mode = dgpConfig.Mode
            };
            // Overwrites the model set by GetDeviceType with the value read here.
            this._model = new short?((short) dgpConfig.Model);
            return JsonSerializer.Serialize<DgpCommonData>(dgpCommonData, (JsonSerializerOptions) null);
        }

        /// <summary>
        /// Takes one of three paths. With no existing DGP it inserts the device, its region map and
        /// its config. When the stored type matches it updates the config and the device. When the
        /// types differ it raises a mismatch event and edits only the stored flags.
        /// </summary>
        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            var deviceType = this.GetDeviceType(packet);
            var deviceUid = this.GetDeviceUid(deviceType, recordNo);
            var deviceName = this.GetDeviceName(packet);
            var subType = this.GetConfigSubType(packet);
            List<DeviceType> dgpTypes = new List<DeviceType>()
              {
                DeviceType.Dgp,
                DeviceType.Dgp232,
                DeviceType.ControllerV8,
                DeviceType.ControllerV8Serial,
                DeviceType.NacDgp
              };
            // Matches any non-deleted DGP-family device at this record's address, whatever its
            // type, so that a type change can be detected.
            Device device = await this._dbContext.Devices.FirstOrDefaultAsync<Device>((Expression<Func<Device, bool>>)(item => item.ParentId == new int?(this._controllerData.Id) && item.Address == new int?(recordNo) && dgpTypes.Contains(item.Type) && item.IsDeleted == false));
            Device entity = device;
            if (entity == null)
            {
                if (string.IsNullOrEmpty(deviceName))
                    deviceName = UidHelper.BuildDefaultDeviceName(deviceType, deviceUid);
                // The Address comes from the number encoded in the UID rather than directly from
                // recordNo.
                int num = UidHelper.GetDeviceNumber(deviceUid);
                entity = new Device()
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = deviceUid,
                    ParentId = new int?(this._controllerData.Id),
                    Type = deviceType,
                    Name = deviceName,
                    Address = new int?(num),
                    Enabled = this._deviceEnabled,
                    RegionId = this._controllerData.RegionId,
                    SiteId = this._controllerData.SiteId,
                    TenantId = this._controllerData.TenantId,
                    Model = this._model
                };
                await this._dbContext.Devices.AddAsync(entity);
                // Saved first so that entity.Id exists before the region map and the config
                // reference it.
                int num1 = await this._dbContext.SaveChangesAsync();
                await this.AddDgpRegionMapping(entity);
                await this._dbContext.DeviceConfigs.AddAsync(new DeviceConfig()
                {
                    DeviceId = entity.Id,
                    TenantId = entity.TenantId,
                    SubType = new int?(subType),
                    ConfigData = this.DecodePacket(packet)
                });
                int num2 = await this._dbContext.SaveChangesAsync();
            }
            else if (deviceType == entity.Type)
            {
                // A config with a null SubType is also accepted, so an existing row is updated
                // instead of adding a second one.
                DeviceConfig deviceConfig = await this._dbContext.DeviceConfigs.FirstOrDefaultAsync<DeviceConfig>((Expression<Func<DeviceConfig, bool>>)(item => item.DeviceId == entity.Id && ((int?)item.SubType == new int?() || (int?)item.SubType == new int?(subType))));
                if (deviceConfig != null)
                {
                    deviceConfig.ConfigData = this.DecodePacket(packet);
                    this._dbContext.DeviceConfigs.Update(deviceConfig);
                }
                else
                    await this._dbContext.DeviceConfigs.AddAsync(new DeviceConfig()
                    {
                        DeviceId = entity.Id,
                        TenantId = entity.TenantId,
                        SubType = new int?(subType),
                        ConfigData = this.DecodePacket(packet)
                    });
                int num = await this._dbContext.SaveChangesAsync();
                // Name and Model are written only when a value was read, so a blank name keeps the
                // stored one. Enabled is refreshed only inside this branch.
                if (!string.IsNullOrEmpty(deviceName) || this._model.HasValue)
                {
                    if (!string.IsNullOrEmpty(deviceName))
                        entity.Name = deviceName;
                    entity.Enabled = this._deviceEnabled;
                    if (this._model.HasValue)
                        entity.Model = this._model;
                    this._dbContext.Devices.Update(entity);
                    int num3 = await this._dbContext.SaveChangesAsync();
                }
                // Only the matching-type path clears the event service's cached device.
                await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
            }
            else
            {
              // The stored device keeps its configured type. Only its saved flags are changed
              // below.
              await this.HandleDgpTypeMismatched(deviceUid, entity.Type);
              DeviceConfig deviceConfig = await _dbContext.DeviceConfigs.FirstOrDefaultAsync(item => item.DeviceId == entity.Id && (item.SubType == null || item.SubType ==  subType));
              if (deviceConfig != null)
              {
                var dgpCommonData = JsonSerializer.Deserialize<DgpCommonData>(deviceConfig.ConfigData, (JsonSerializerOptions) null);
                if (dgpCommonData != null)
                {
                    // Only the low seven flag bits are kept. For example, 0x85 becomes 0x05.
                    dgpCommonData.CommonDgpOptions.Flags &= (short) 127 /* 0x7F */;
                    deviceConfig.ConfigData = JsonSerializer.Serialize<DgpCommonData>(dgpCommonData, (JsonSerializerOptions) null);
                    this._dbContext.DeviceConfigs.Update(deviceConfig);
                    int num = await this._dbContext.SaveChangesAsync();
                }
              }
            }
        }

        /// <summary>
        /// Reports a DGP whose panel type differs from the stored type, and flags the matching
        /// decoded entry so that ExecuteCommandAsync skips its options. An address with no decoded
        /// entry is still reported, just not flagged.
        /// </summary>
        private async Task HandleDgpTypeMismatched(string dgpUid, DeviceType configuredType)
        {
            int address = UidHelper.GetDeviceNumber(dgpUid);
            if (this._retrievedDgps.Find((Predicate<DgpConfig>)(x => (int) x.Address == address)) is DgpConfig dgpConfig)
                dgpConfig.MismatchTypeDetected = true;
            // The event is raised against the controller's UID, built with parent 0 and the
            // controller id as its number.
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, this._controllerData.Id);
            EventCosInfo eventInfoItem = new EventCosInfo();
            eventInfoItem.DeviceUid = deviceUid;
            eventInfoItem.EventCode = EventCode.UpdateConfigurationFail;
            eventInfoItem.ControllerId = new int?(this._controllerData.Id);
            eventInfoItem.RegionId = this._controllerData.RegionId;
            eventInfoItem.EventInfoData = new EventInfoData();
            // Produces text such as [DGP address: 3, "type from UID" vs "stored type"].
            eventInfoItem.EventInfoData.OtherInfo = string.Format("[DGP address: {0}, \"{1}\" vs \"{2}\"]", (object) address, (object) UidHelper.GetDeviceType(dgpUid), (object) configuredType);
            await EventServiceClient.RaiseEventAsync(eventInfoItem, false);
        }

        // DGP Region Mapping
        private async Task AddDgpRegionMapping(Device entity)
        {
            // Does nothing for controllers without a region.
            if (!this._controllerData.RegionId.HasValue)
                return;
            using (quadavanDbContext quadavandbContext = quadavanServiceDbContext.CreateDbContext())
            {
                // The interpolated values are sent as command parameters. The times are sent as
                // text with millisecond precision.
                FormattableString sql = $"insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime, CreatorUserId, LastModificationTime) values (2, {entity.Id}, {this._controllerData.RegionId}, {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}, null, {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")})";
                await quadavandbContext.Database.ExecuteSqlInterpolatedAsync(sql);
                int num = await quadavandbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Every DGP config is stored and looked up with SubType 0.
        /// </summary>
        protected override int GetConfigSubType(byte[] d) => 0;
    }
}
