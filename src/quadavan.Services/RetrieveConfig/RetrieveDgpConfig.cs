/*
 * Retrieves DGP and NAC records from a panel over the comms connection and keeps the matching
 * Device and DeviceConfig rows in step with them. During the base retrieval, StoreRecord
 * classifies each record with GetDeviceType, creates or updates its device row and stores the JSON
 * built by DecodePacket, which also appends the record to _retrievedDgps. ExecuteCommandAsync then
 * walks that list and, by model, hands each DGP to a further retrieve handler from
 * RetrieveConfigFactory for its option records. RemoveRequestListNotInPanel deletes DGP rows whose
 * addresses are still in _requestList, with their dependent rows. NAC-model panels skip the base
 * retrieval and use a fixed NAC DGP at address 16.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Application.Shared;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Registers this handler for each of the seven DGP and NAC config device types; GetDeviceType
    /// decides which of them a given record actually is.
    /// </summary>
    [Config(DeviceType.NetworkDgpConfig)]
    [Config(DeviceType.DgpHConfig)]
    [Config(DeviceType.NetworkDgpV8Config)]
    [Config(DeviceType.NetworkDgpV8ProConfig)]
    [Config(DeviceType.NacConfig)]
    [Config(DeviceType.NacV2Config)]
    [Config(DeviceType.DgpHV2Config)]

    class RetrieveDgpConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Holds one entry per record decoded in the current run; DecodePacket appends and
        /// ExecuteCommandAsync clears it. GetDeviceType reuses entries to type non-header packets
        /// by address, and HandleDgpTypeMismatched flags entries so their options are not
        /// retrieved.
        /// </summary>
        List<DgpConfig> _retrievedDgps;

        public RetrieveDgpConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            // Records are requested with the DGP header, and GetDeviceType compares the first
            // packet byte against the same value.
            _header = GalbevexProtocol.Header.DGP;
            _retrievedDgps = new List<DgpConfig>();
        }

        protected override DeviceType GetDeviceType(byte[] packet)
        {
            DeviceType dataType = base.GetDeviceType(packet);
            // A packet starting with the DGP header carries the model as a 16-bit value at offset
            // 4; any other packet starts with a 16-bit address.
            if (TcUtility.GetByte(packet, 0) == (byte)GalbevexProtocol.Header.DGP)
            {
                int index = 4;
                DgpModel model = (DgpModel)TcUtility.GetUInt16(packet, ref index);
                // Maps model to type, e.g. DGP_MODEL_DGP32H gives DgpHConfig and DGP_MODEL_DGP32V8
                // gives NetworkDgpV8Config. Any model not listed here falls to NacConfig through
                // the default case.
                switch (model)
                {
                    case DgpModel.DGP_MODEL_DGP:
                    case DgpModel.DGP_MODEL_DGP32:
                    case DgpModel.DGP_MODEL_DGPM32:
                    case DgpModel.DGP_MODEL_DGPM32PRO:
                    case DgpModel.DGP_LSA:
                    case DgpModel.DGP_MODEL_NOTCONFIGURED:
                        dataType = DeviceType.NetworkDgpConfig;
                        break;
                    case DgpModel.DGP_MODEL_DGP32H:
                        dataType = DeviceType.DgpHConfig;
                        break;
                    case DgpModel.DGP_MODEL_DGP32V8:
                    case DgpModel.DGP_MODEL_DGPM32PROV8:
                        dataType = DeviceType.NetworkDgpV8Config;
                        break;
                    case DgpModel.DGPV2_MODEL_16D16L:
                        dataType = DeviceType.NetworkDgpV8ProConfig;
                        break;
                    case DgpModel.DGP_MODEL_DGP32HV2:
                        dataType = DeviceType.DgpHV2Config;
                        break;
                    case DgpModel.DGP_MODEL_NAC:
                    default:
                        dataType = DeviceType.NacConfig;
                        break;
                }
                // Kept so StoreRecord writes the same model into the device row.
                _model = (short)model;
            }
            else
            {
                ushort address = TcUtility.GetUInt16(packet, 0);
                // Address 16 is the slot ExecuteCommandAsync gives the NAC DGP; a non-header
                // packet there is typed as the controller itself.
                if (address != 16)
                {
                    // Other addresses take the type already decoded for that address in this run;
                    // with no match the base type is kept.
                    DgpConfig existingDgp = _retrievedDgps.Find(x => x.Address == address);
                    if (existingDgp != null)
                    {
                        dataType = existingDgp.DeviceType;
                    }
                }
                else
                {
                    dataType = DeviceType.Controller;
                }
            }
            return dataType;
        }

        /// <summary>
        /// Deletes this controller's DGP devices whose address remains in _requestList, along with
        /// rows tied to their door numbers. Map references are deleted first, outside the
        /// transaction; the device removals are then saved and committed together, so if
        /// SaveChanges throws, the uncommitted transaction leaves none of them deleted.
        /// </summary>
        protected override void RemoveRequestListNotInPanel()
        {
            if (_requestList.Count > 0)
            {
                // The type filter is a range over DeviceType values, so it relies on the DGP
                // config types lying between NetworkDgpConfig and DgpHV2Config in declaration
                // order. Address 16 is excluded, so the NAC DGP row is never deleted here.
                Device[] rdsDevices = _dbContext.Devices.Where(x => x.Type >= DeviceType.NetworkDgpConfig
                    && x.Type <= DeviceType.DgpHV2Config
                    && x.ParentId == _controllerData.Id
                    && x.Address.HasValue
                    && _requestList.Contains(x.Address.Value))
                    .Where(x => x.Address != 16).ToArray();
                List<string> dgpUidList = rdsDevices.Select(x => x.DeviceUid).ToList();
                DeleteMapReferences(dgpUidList);

                using (var trans_ = _dbContext.Database.BeginTransaction())
                {
                    foreach (Device dev in rdsDevices)
                    {
                        switch (dev.Type)
                        {
                            case DeviceType.NetworkDgpV8Config:
                            case DeviceType.NetworkDgpV8ProConfig:
                                {
                                    // V8 DGPs span four door numbers, start through start + 3
                                    // inclusive (start 5 covers 5 to 8), and the expansion
                                    // controllers at those addresses are removed.
                                    int startDoorNo = ServiceCoreConsts.NacStartDoorNo(dev.Address.Value);
                                    int endDoorNo = startDoorNo + 3;
                                    Device[] dataToDel = _dbContext.Devices.Where(x =>
                                        (x.Type == DeviceType.V8ExpansionController ||
                                        x.Type == DeviceType.DgpStdOptionExpansionController) &&
                                        x.ParentId == dev.ParentId &&
                                        x.Address >= startDoorNo &&
                                        x.Address <= endDoorNo).ToArray();
                                    if (dataToDel.Count() > 0)
                                    {
                                        _dbContext.RemoveRange(dataToDel);
                                    }
                                }
                                break;
                            case DeviceType.DgpHConfig:
                            case DeviceType.DgpHV2Config:
                                {
                                    // H DGPs span two door numbers, start and start + 1, and the
                                    // network readers at those addresses are removed.
                                    int startDoorNo = ServiceCoreConsts.NacStartDoorNo(dev.Address.Value);
                                    int endDoorNo = startDoorNo + 1;
                                    Device[] dataToDel = _dbContext.Devices.Where(x =>
                                        (x.Type == DeviceType.NetworkReader ||
                                        x.Type == DeviceType.NetworkReader2) &&
                                        x.ParentId == dev.ParentId &&
                                        x.Address >= startDoorNo &&
                                        x.Address <= endDoorNo).ToArray();
                                    if (dataToDel.Count() > 0)
                                    {
                                        _dbContext.RemoveRange(dataToDel);
                                    }
                                    break;
                                }
                            case DeviceType.NacConfig:
                                {
                                    // The NAC DGP's section sub-devices are removed before the
                                    // door-level DGP configs below.
                                    DeleteSubDevices(dev, DeviceType.ControllerNetworkSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerOutputModuleSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerInputModuleSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerExtOutputModuleSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerAuxInputSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerAuxOutputSection);
                                    DeleteSubDevices(dev, DeviceType.ControllerMultiReaderCardSection);
                                    int startDoorNo = ServiceCoreConsts.NacStartDoorNo(dev.Address.Value);
                                    // The NAC covers eight door numbers unless the next address
                                    // holds a V8 or H DGP, in which case it covers four; with
                                    // start 1 that is doors 1 to 8 or 1 to 4.
                                    int doorIncr = 4;

                                    Device ctlrNacDgp = _dbContext.Devices.FirstOrDefault(x => x.Address == dev.Address + 1
                                    && x.ParentId == dev.ParentId
                                    && (x.Type == DeviceType.NetworkDgpV8Config ||
                                    x.Type == DeviceType.NetworkDgpV8ProConfig ||
                                    x.Type == DeviceType.DgpHConfig ||
                                    x.Type == DeviceType.DgpHV2Config));

                                    if (ctlrNacDgp == null)
                                    {
                                        doorIncr = 8;
                                    }

                                    for (int doorNo = startDoorNo; doorNo < startDoorNo + doorIncr; doorNo++)
                                    {
                                        Device nacDgp = _dbContext.Devices.FirstOrDefault(x =>
                                        (x.Type == DeviceType.DgpConfig ||
                                        x.Type == DeviceType.DgpStdOptionConfig) && x.ParentId == dev.ParentId
                                        && x.Address == doorNo);

                                        // Each door DGP loses its NAC input module section, and
                                        // also its AUX sections when it is a standard option DGP,
                                        // before its own row is removed.
                                        if (nacDgp != null)
                                        {
                                            DeleteSubDevices(nacDgp, DeviceType.NacInputModuleSection);
                                            if (nacDgp.Type == DeviceType.DgpStdOptionConfig)
                                            {
                                                DeleteSubDevices(nacDgp, DeviceType.AUXConfig);
                                                DeleteSubDevices(nacDgp, DeviceType.DgpAUXConfig);
                                            }
                                            _dbContext.Remove(nacDgp);
                                        }
                                    }
                                    break;
                                }
                        }
                        // The DGP row itself is removed for every type, including types that have
                        // no case above.
                        _dbContext.Remove(dev);
                    }
                    _dbContext.SaveChanges();
                    trans_.Commit();
                }
            }
        }

        /// <summary>
        /// Clears the per-run list and then retrieves either the fixed NAC DGP's options (NAC-model
        /// panels) or every DGP record followed by each one's options. DeviceUpdated is raised only
        /// when the overall result is Success.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            _retrievedDgps.Clear();
            ErrorCode error = ErrorCode.Success;
            // On NAC-model panels, the NAC DGP row at address 16 is created if its UID is not
            // found and saved before its options are retrieved.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                string nacDgpUid = UidHelper.BuildDeviceUid(DeviceType.NacConfig, _controllerData.Id, 16);
                if (_dbContext.Devices.FirstOrDefault(x => x.DeviceUid == nacDgpUid) == null)
                {
                    // The stored model is DGP_MODEL_NAC for TS100 and DGPV2_MODEL_NAC for any
                    // other NAC panel model.
                    await _dbContext.Devices.AddAsync(new Device
                    {
                        Address = 16,
                        Name = $"NAC DGP",
                        CreationTime = DateTime.Now,
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.NacConfig, _controllerData.Id, 16),
                        ParentId = _controllerData.Id,
                        Model = (short)(_controllerData.Model == PanelModel.TS100 ? DgpModel.DGP_MODEL_NAC : DgpModel.DGPV2_MODEL_NAC),
                        Enabled = true,
                        RegionId = _controllerData.RegionId,
                        SiteId = _controllerData.SiteId,
                        TenantId = _controllerData.TenantId,
                        Type = DeviceType.NacConfig
                    });
                    await _dbContext.SaveChangesAsync();
                }
                // Here the model is DGPV2_MODEL_NAC for TS200 and DGP_MODEL_NAC otherwise;
                // RetrieveAllNacOptions uses it only to set RetrieveLicense.
                DgpConfig dgpConfig = new DgpConfig()
                {
                    Address = 16,
                    Model = _controllerData.Model == PanelModel.TS200 ? (int)DgpModel.DGPV2_MODEL_NAC : (int)DgpModel.DGP_MODEL_NAC,
                    DeviceType = DeviceType.NacConfig,
                    Mode = NacMode.Enabled
                };
                // Emptying _requestList means RemoveRequestListNotInPanel finds nothing to delete
                // if it runs afterwards.
                _requestList.Clear();
                error = await RetrieveAllNacOptions(dgpConfig);
            }
            else
            {
                error = await base.ExecuteCommandAsync();
                // _retrievedDgps was filled by DecodePacket during the base retrieval. The first
                // failure is kept in error and is the value returned.
                foreach (DgpConfig dgpConfig in _retrievedDgps)
                {
                    //Skip if DGP type mismatched
                    if (dgpConfig.MismatchTypeDetected)
                    {
                        continue;
                    }
                    ErrorCode optionError = ErrorCode.Success;
                    // The models listed first get no option retrieval, and a model matching no
                    // case leaves optionError at Success.
                    switch ((DgpModel)dgpConfig.Model)
                    {
                        case DgpModel.DGP_LSA:
                        case DgpModel.DGP_MODEL_DGPM32HP:
                        case DgpModel.DGP_MODEL_DGPM32:
                        case DgpModel.DGP_MODEL_DGPM32PRO:
                        case DgpModel.DGP_MODEL_NOTCONFIGURED:
                            continue;
                        case DgpModel.DGP_MODEL_DGP32V8:
                        case DgpModel.DGP_MODEL_DGPM32PROV8:
                        case DgpModel.DGPV2_MODEL_16D16L:
                            optionError = await RetrieveV8ControllerOptions(dgpConfig);
                            break;
                        case DgpModel.DGP_MODEL_DGP32:
                        case DgpModel.DGP_MODEL_DGP32H:
                        case DgpModel.DGP_MODEL_DGP32HV2:
                            optionError = await RetrieveStdDgpOptions(dgpConfig);
                            break;
                        case DgpModel.DGP_MODEL_NAC:
                        case DgpModel.DGPV2_MODEL_NAC:
                        case DgpModel.DGPV3_MODEL_NAC:
                            optionError = await RetrieveAllNacOptions(dgpConfig);
                            break;
                    }
                    if (error == ErrorCode.Success)
                        error = optionError;
                }
            }
            if (error == ErrorCode.Success)
            {
                await RaiseRetrievingEventAsync(EventCode.DeviceUpdated);
            }
            return error;
        }

        /// <summary>
        /// Runs the AllOptions handler starting from this DGP's UID, with RetrieveLicense set only
        /// for DGPV2_MODEL_NAC. If the factory returns no handler, nothing is sent and Success is
        /// returned.
        /// </summary>
        async Task<ErrorCode> RetrieveAllNacOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance
                                    .GetRetieveConfigHandler(DeviceType.AllOptions, _commsConnection);
            await handler?.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, _controllerData.Id, dgpConfig.Address),
                RetrieveLicense = dgpConfig.Model == (int)DgpModel.DGPV2_MODEL_NAC,
            });
            if (handler != null)
            {
                return await handler.ExecuteCommandAsync();
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// Runs the DgpStdOptionConfigAll handler from this DGP's UID and returns its result; used
        /// for the DGP32, DGP32H and DGP32HV2 models.
        /// </summary>
        async Task<ErrorCode> RetrieveStdDgpOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance
                                    .GetRetieveConfigHandler(DeviceType.DgpStdOptionConfigAll, _commsConnection);
            await handler?.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, _controllerData.Id, dgpConfig.Address),
            });
            return await handler?.ExecuteCommandAsync();
        }

        /// <summary>
        /// Runs the V8ControllerConfigAll handler from this DGP's UID; used for the two V8 models
        /// and 16D16L.
        /// </summary>
        async Task<ErrorCode> RetrieveV8ControllerOptions(DgpConfig dgpConfig)
        {
            IRetrieveCommand handler = RetrieveConfigFactory.Instance
                                    .GetRetieveConfigHandler(DeviceType.V8ControllerConfigAll, _commsConnection);
            await handler?.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid(dgpConfig.DeviceType, _controllerData.Id, dgpConfig.Address),
            });
            return await handler?.ExecuteCommandAsync();
        }

        /// <summary>
        /// Builds the JSON stored as DeviceConfig.ConfigData and records the DGP in _retrievedDgps.
        /// After the header come flags at byte 3, a 16-bit model at bytes 4 and 5, and the mode at
        /// byte 6. Each call appends a new entry, even for an address already in the list.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            DgpConfig config = new DgpConfig();
            config.Address = GetCurrentRecord(packet);

            // The type is found before the Add below, so a non-header packet is typed only from
            // earlier entries.
            config.DeviceType = GetDeviceType(packet);
            int sIndex = 3;
            config.Flags = TcUtility.GetByte(packet, ref sIndex);
            config.Model = TcUtility.GetUInt16(packet, ref sIndex);
            config.Mode = (NacMode)TcUtility.GetByte(packet, ref sIndex);
            _retrievedDgps.Add(config);
            var dgpData = new DgpCommonData();
            dgpData.CommonDgpOptions = new DgpData
            {
                Flags = config.Flags,
                Model = config.Model,
                Mode = config.Mode
            };
            // Refreshes _model so the device row written by StoreRecord carries the decoded model.
            _model = (short)config.Model;
            return JsonSerializer.Serialize(dgpData);
        }

        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            DeviceType deviceType = GetDeviceType(packet);
            string deviceUid = GetDeviceUid(deviceType, recordNo);
            string deviceName = GetDeviceName(packet);
            int subType = GetConfigSubType(packet);
            List<DeviceType> dgpTypes = new List<DeviceType>()
            {
                DeviceType.NetworkDgpConfig,
                DeviceType.NetworkDgpV8Config,
                DeviceType.DgpHConfig,
                DeviceType.DgpHV2Config,
                DeviceType.NetworkDgpV8ProConfig,
                DeviceType.NacConfig,
            };
            // Matches on controller, address and any of the six DGP types, so a stored DGP is
            // still found when the panel reports a different type.
            Device entity = await _dbContext.Devices.FirstOrDefaultAsync(item => item.ParentId == _controllerData.Id
            && item.Address == recordNo && dgpTypes.Contains(item.Type) && item.IsDeleted == false);
            if (entity == null)
            {
                if (string.IsNullOrEmpty(deviceName))
                    deviceName = UidHelper.BuildDefaultDeviceName(deviceType, deviceUid);

                // Address is taken from the number in the built UID rather than directly from
                // recordNo.
                int uidNo = UidHelper.GetDeviceNumber(deviceUid);
                entity = new Device()
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = deviceUid,
                    ParentId = _controllerData.Id,
                    Type = deviceType,
                    Name = deviceName,
                    Address = uidNo,
                    Enabled = _deviceEnabled,
                    RegionId = _controllerData.RegionId,
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId,
                    Model = _model,
                };
                await _dbContext.Devices.AddAsync(entity);

                // Saved before the region map and config are added so that entity.Id holds the
                // generated key they reference.
                await _dbContext.SaveChangesAsync();

                await AddDgpRegionMapping(entity);
                await _dbContext.DeviceConfigs.AddAsync(new DeviceConfig
                {
                    DeviceId = entity.Id,
                    TenantId = entity.TenantId,
                    SubType = subType,
                    ConfigData = DecodePacket(packet)
                });
                await _dbContext.SaveChangesAsync();
            }
            else
            {
                if (deviceType == entity.Type)
                {
                    // GetConfigSubType always returns 0, so this matches a config whose SubType is
                    // null or 0.
                    DeviceConfig deviceConfig = await _dbContext.DeviceConfigs.FirstOrDefaultAsync(item => item.DeviceId == entity.Id
                            && (item.SubType == null || item.SubType == subType));
                    if (deviceConfig != null)
                    {
                        deviceConfig.ConfigData = DecodePacket(packet);
                        _dbContext.DeviceConfigs.Update(deviceConfig);
                    }
                    else
                    {
                        await _dbContext.DeviceConfigs.AddAsync(new DeviceConfig
                        {
                            DeviceId = entity.Id,
                            TenantId = entity.TenantId,
                            SubType = subType,
                            ConfigData = DecodePacket(packet)
                        });
                    }
                    await _dbContext.SaveChangesAsync();

                    // Name, Enabled and Model are only written when a name was read or a model is
                    // known, and an empty name never overwrites the stored one.
                    if (!string.IsNullOrEmpty(deviceName) || _model != null)
                    {
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            entity.Name = deviceName;
                        }
                        entity.Enabled = _deviceEnabled;
                        if (_model != null)
                            entity.Model = _model.Value;
                        _dbContext.Devices.Update(entity);
                        await _dbContext.SaveChangesAsync();
                    }
                    await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                }
                else
                {
                    // When the reported type differs from the stored type, the stored type and
                    // config stay in place, the mismatch is reported and the DGP's options are
                    // skipped.
                    await HandleDgpTypeMismatched(deviceUid, entity.Type);

                    DeviceConfig deviceConfig = await _dbContext.DeviceConfigs.FirstOrDefaultAsync(item => item.DeviceId == entity.Id
                        && (item.SubType == null || item.SubType == subType));
                    if (deviceConfig != null)
                    {
                        DgpCommonData dgpData = JsonSerializer.Deserialize<DgpCommonData>(deviceConfig.ConfigData);
                        if (dgpData != null)
                        {
                            // Only the top bit of the stored flags is cleared, e.g. 0xC5 becomes
                            // 0x45; the rest of the stored config is unchanged.
                            dgpData.CommonDgpOptions.Flags = (byte)(dgpData.CommonDgpOptions.Flags & 0x7F);
                            deviceConfig.ConfigData = JsonSerializer.Serialize(dgpData);
                            _dbContext.DeviceConfigs.Update(deviceConfig);
                            await _dbContext.SaveChangesAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flags the decoded DGP at the UID's address so ExecuteCommandAsync skips its options,
        /// then raises DgpMismatched on the controller. OtherInfo holds the address, the type in
        /// dgpUid and the stored type, e.g. [DGP address: 3, "NacConfig" vs "DgpHConfig"].
        /// </summary>
        async Task HandleDgpTypeMismatched(string dgpUid, DeviceType configuredType)
        {
            int address = UidHelper.GetDeviceNumber(dgpUid);
            var dgp = _retrievedDgps.Find(x => x.Address == address);
            if (dgp != null)
            {
                dgp.MismatchTypeDetected = true;
            }
            // The controller UID is built with parent 0 and the controller id as its number.
            string ctlrUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
            EventCosInfo eventCosInfo = new EventCosInfo();
            eventCosInfo.DeviceUid = ctlrUid;
            eventCosInfo.EventCode = EventCode.DgpMismatched;
            eventCosInfo.ControllerId = _controllerData.Id;
            eventCosInfo.RegionId = _controllerData.RegionId;
            eventCosInfo.EventInfoData = new EventInfoData();
            eventCosInfo.EventInfoData.OtherInfo = $"[DGP address: {address}, \"{UidHelper.GetDeviceType(dgpUid)}\" vs \"{configuredType}\"]";
            await EventServiceClient.RaiseEventAsync(eventCosInfo, (byte)CosReference.BkgndManager);
        }

        /// <summary>
        /// Adds a region map row for a new DGP only when the controller has a region. It uses a
        /// separate context and a raw interpolated insert, so the row is not tracked by _dbContext.
        /// </summary>
        async Task AddDgpRegionMapping(Device entity)
        {
            if (_controllerData.RegionId != null)
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    await db.Database.ExecuteSqlInterpolatedAsync($"insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime, CreatorUserId, LastModificationTime) values ({(int)RegionMapType.Device}, {entity.Id}, {_controllerData.RegionId}, {DateTime.Now}, null, {DateTime.Now})");
                    await db.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Every DGP record uses config sub type 0.
        /// </summary>
        protected override int GetConfigSubType(byte[] d)
        {
            return 0;
        }
    }
}
