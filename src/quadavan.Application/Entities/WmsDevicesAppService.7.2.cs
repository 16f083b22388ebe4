/*
 * Serves the device management pages: it lists device ids for select-all, forwards device imports
 * to the panel comms service, renames devices and holiday slots, reads and writes each
 * controller's per-subtype configuration blobs, expands status filters, checks assignment ranges
 * and edits asset details. Changes are made on tracked entities inside the ambient unit of work,
 * and the comms follow-up runs from handlers attached to the unit of work's Completed event, which
 * ABP raises only after a successful commit. Those handlers are attached at the start of a method,
 * and the shared fields _configUid and _holidayTypeUids are filled during the method, so the
 * handlers see the values left when the commit finishes.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.Services.ConfigDataParser;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using static quadavan.AppConsts;
using static quadavan.ServiceCore.Utils.Constants;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Builds the id list used for select-all; param must be a GetWmsDevicesInput, because any
        /// other type makes the cast give null and the next property access throw.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<TInput>(TInput param)
        {
            var input = param as GetWmsDevicesInput;

            IQueryable<DeviceDto> query;
            // For the All filter the caller's other filters are dropped and a fresh input with
            // DeviceType.None is queried instead, while Sorting is still taken from the caller's
            // input.
            if (input.DeviceTypeFilter == DeviceType.All)
            {
                query = await GetDevicesQuery(new GetWmsDevicesInput { DeviceTypeFilter = DeviceType.None}, true);
            }
            else
            {
                query = await GetDevicesQuery(input);
            }

            // Sorting is a System.Linq.Dynamic.Core expression string such as "name desc"; a null
            // or empty value falls back to ascending name order.
            var sortQuery = query.OrderBy(input.Sorting.IsNullOrEmpty() ? "name asc" : input.Sorting);

            // Only the first 5000 rows in sort order are loaded, so a select-all over a larger set
            // yields at most 5000 ids.
            return (await sortQuery.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList(); ;
        }

        #region commands
        /// <summary>
        /// Returns true only when the controller id matches an existing device, after the import
        /// request has been sent; an unknown id sends nothing and returns false.
        /// </summary>
        [AbpAuthorize("Pages.Devices.Create")]
        public async Task<bool> ImportDevices(ImportDevicesMsg importDevicesDto)
        {
            var commsStarted = false;

            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Id == importDevicesDto.ControllerId);

            if (umsDevice != null)
            {
                // The tenant id is taken from the session and overrides any value sent by the
                // client before the message is forwarded.
                importDevicesDto.TenantId = AbpSession.TenantId;
                await PanelCommsServiceClient.ImportDevicesRequestAsync(importDevicesDto);

                commsStarted = true;

            }

            return commsStarted;

        }

        [AbpAuthorize("Pages.Devices.Edit")]
        [HttpPost]
        public async Task ModifyDeviceInfo(ModifyDeviceInfoDto updateDeviceInfoDto)
        {
            // Attached before any change so that the handler runs only after this rename has been
            // committed.
            _unitOfWorkManager.Current.Completed += Current_Completed;

            //add audit log

            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(updateDeviceInfoDto.DeviceId);

            if (umsDevice != null)
            {
                // Audit info already held by the helper is reused; otherwise it is initialised for
                // this device and fetched again, and UserId.Value throws when the session has no
                // user.
                var auditInfo = _auditHelper.GetUmsAuditInfo();

                if (auditInfo == null)
                {
                    await _auditHelper.InitAsync(updateDeviceInfoDto, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository);

                    auditInfo = _auditHelper.GetUmsAuditInfo();
                }

                // A change log entry is written and the tracked entity is changed only when the
                // name actually differs; the same name leaves the device untouched.
                if (updateDeviceInfoDto.Name != umsDevice.Name)
                {
                    auditInfo.ChangeLogs.Add(new ChangeLog { Field = "Name", Old = umsDevice.Name, New = updateDeviceInfoDto.Name });
                    umsDevice.Name = updateDeviceInfoDto.Name;
                }

                // Marks this device's uid for the post-commit sync; for a panel SyncPanelFloorName
                // may replace it with the matching controller's uid.
                _configUid = umsDevice.DeviceUid;

                //Panel, sync floor name
                if (umsDevice.Type == DeviceType.Panel)
                {
                    await SyncPanelFloorName(umsDevice);
                }

            }
            else
            {
                // Raised when no device has the requested id, so nothing is renamed or synced.
                throw new UserFriendlyException((int)ExceptionType.RecordNotExists, L("RecordNotExists"));
            }
        }

        /// <summary>
        /// Finds the Controller device that shares the panel's ParentId and Address, gives it the
        /// panel's new name and retargets _configUid to it; when none matches, _configUid keeps the
        /// panel's uid.
        /// </summary>
        private async Task SyncPanelFloorName(Device umsDevice)
        {
            var panelDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.ParentId == umsDevice.ParentId && x.Address == umsDevice.Address && x.Type == DeviceType.Controller);
            if (panelDevice != null)
            {
                panelDevice.Name = umsDevice.Name;
                _configUid = panelDevice.DeviceUid;
            }
        }

        [HttpPost]
        [AbpAuthorize("Pages.Administration.HolidayTypes")]
        public async Task UpdateHolidayTypes(UpdateHolidayTypesDto updateHolidayTypesDto)
        {
            // After commit, sends one Send config command per collected holiday uid, awaiting each
            // in turn; it reads _holidayTypeUids when Completed fires, so it sees the list filled
            // by the loop below.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!_holidayTypeUids.IsNullOrEmpty())
                {
                    foreach (var uid in _holidayTypeUids)
                    {
                        await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                        {
                            DeviceUid = uid,
                            ConfigCommand = ConfigCommand.Send
                        });
                    }
                }
            };

            // The list is reset on each call so uids from an earlier request are not sent again.
            _holidayTypeUids = [];
            var auditLogMsg = "";
            foreach (var holidayType in updateHolidayTypesDto.HolidayTypeDtos)
            {
                // Only addresses from Slot1 to Slot8 inclusive are handled; any other entry is
                // skipped without audit or sync.
                if (holidayType.Address >= (int)HolidaySlot.Slot1 && holidayType.Address <= (int)HolidaySlot.Slot8)
                {
                    Device? oldDevice = null;
                    // An existing holiday device in the slot supplies the DeviceId so the edit
                    // targets that row; an unchanged name skips the slot entirely, adding no audit
                    // text and no uid.
                    var device = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.Holiday && x.Address == holidayType.Address);
                    if (device != null)
                    {
                        holidayType.DeviceId = device.Id;
                        if (holidayType.Name == device.Name)
                        {
                            continue;
                        }
                        else
                        {
                            oldDevice = device;
                        }
                    }

                    // Id comes from the matched device when one exists, otherwise it is whatever
                    // DeviceId the caller sent.
                    var holidayDevice = new CreateOrEditDeviceDto
                    {
                        Address = holidayType.Address,
                        Type = DeviceType.Holiday,
                        Name = holidayType.Name,
                        Id = holidayType.DeviceId
                    };

                    // Each slot's audit text is appended with no separator; a slot with no change
                    // log adds an empty string.
                    auditLogMsg += DoHoidayTypeAuditLog(holidayDevice, oldDevice);

                    var commResult = await InternalCreateOrEdit(holidayDevice);

                    // A uid is queued only when the create or edit returned a result with a
                    // non-empty DeviceUid.
                    if (commResult != null && !string.IsNullOrEmpty(commResult.DeviceUid))
                    {
                        _holidayTypeUids.Add(commResult.DeviceUid);
                    }
                }
            }

            // One update event is raised for the whole batch, even when every slot was skipped and
            // the message is empty.
            await RaiseDbActionEventAsync(DeviceType.Holiday, DbActionType.Update, (int)AbpSession.UserId.Value, auditLogMsg);

        }

        /// <summary>
        /// Replaces the shared _umsAuditInfo with a fresh holiday record and returns its change
        /// logs as JSON text, or an empty string when there are none. The slot passed to the uid
        /// builder is the DTO's Id, or 0 when Id is null; for example, Id 12 gives
        /// BuildDeviceUid(Holiday, 0, 12).
        /// </summary>
        private string DoHoidayTypeAuditLog(CreateOrEditDeviceDto holidayDevice, Device? oldDevice)
        {
            var slot = holidayDevice.Id ?? 0;
            var eventUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, 0, slot);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = (int)AbpSession.UserId.Value,
                DeviceName = holidayDevice.Name,
                EventUid = eventUid,
                DeviceType = DeviceType.Holiday,
                DbActionType = DbActionType.Update,
                ChangeLogs = []
            };


            AddDeviceNameChangeLog(holidayDevice.Name, oldDevice);

            // Relaxed escaping writes non-ASCII characters and symbols such as < and & as they
            // are, and the Replace then strips every backslash from the text, including any that
            // escape quotes or backslashes inside names.
            var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var changeLogMsg = "";
            if (_umsAuditInfo.ChangeLogs.Count > 0)
            {
                changeLogMsg = JsonSerializer.Serialize(_umsAuditInfo.ChangeLogs, jsonOptions).Replace(@"\", "");
            }

            return changeLogMsg;
        }


        #endregion commands

        #region Panel Config
        /// <summary>
        /// Returns null when the device id is unknown; otherwise the mapped device's Type is
        /// overwritten with the requested config subtype.
        /// </summary>
        public async Task<CreateOrEditDeviceDtoOutput> GetControllerConfigForEdit(GetConfigForEditInput input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (umsDevice != null)
            {
                var output = new CreateOrEditDeviceDtoOutput
                {
                    Device = ObjectMapper.Map<CreateOrEditDeviceDto>(umsDevice)
                };
                output.Device.Type = input.DeviceType;

                // PanelOptions gathers ten subtypes with one sequential lookup each; a subtype
                // with no stored row, or whose handler returns another type, comes back as null in
                // the aggregate.
                if (input.DeviceType == DeviceType.PanelOptions)
                {
                    //Panel type, all config data
                    var panelOptions = new AllPanelOptionsData
                    {
                        AutoReset = await LoadPanelConfigData(umsDevice.Id, DeviceType.AutoReset) as AutoResetData,
                        AutBatteryTest = await LoadPanelConfigData(umsDevice.Id, DeviceType.BatteryTest) as BatteryTestData,
                        ClockCorrection = await LoadPanelConfigData(umsDevice.Id, DeviceType.ClockCorrection) as ClockCorrectionData,
                        CustomRasDisplay = await LoadPanelConfigData(umsDevice.Id, DeviceType.CustomRasDisplay) as CustomRasDisplayData,
                        NextService = await LoadPanelConfigData(umsDevice.Id, DeviceType.ServiceDue) as NextServiceData,
                        SummaryEventFlags = await LoadPanelConfigData(umsDevice.Id, DeviceType.SummaryEventFlags) as SummaryEventFlagsData,
                        SystemOptions = await LoadPanelConfigData(umsDevice.Id, DeviceType.SystemOptions) as SystemOptionsData,
                        Timers = await LoadPanelConfigData(umsDevice.Id, DeviceType.Timers) as TimersData,
                        VaultArea = await LoadPanelConfigData(umsDevice.Id, DeviceType.VaultArea) as VaultAreaData,
                        UltraSyncOptions = await LoadPanelConfigData(umsDevice.Id, DeviceType.UltraSyncOptions) as UltraSyncOptionsData
                    };
                    output.Device.ConfigData = panelOptions;
                }
                else
                {
                    output.Device.ConfigData = await LoadPanelConfigData(umsDevice.Id, input.DeviceType); ;

                    if (output.Device.Type == DeviceType.UltraSyncOptions)
                    {
                        // Secrets are decrypted in place through the ref parameter, and only on
                        // the single-subtype path for UltraSyncOptions.
                        DecryptUltraSyncOptionsSecrets(ref output);
                    }
                }

                return output;
            }
            return null;
        }

        /// <summary>
        /// Loads one config row by controller id and subtype and turns its stored text into the
        /// handler's object; no row returns null.
        /// </summary>
        private async Task<Object?> LoadPanelConfigData(int controllerId, DeviceType deviceType)
        {
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == controllerId && x.SubType == (int)deviceType);
            if (deviceConfig != null)
            {
                var handler = ConfigDataFactory.Instance.GetHandler(deviceType, 0);
                var configData = handler.Deserialise(deviceConfig.ConfigData);

                // For SystemOptions the stored DoBackupWithUms is always replaced by live state:
                // true only when the service controller exists and reports Running, false for a
                // null controller or any other status such as Stopped or StartPending. The dynamic
                // assignment throws at runtime if the deserialised type has no such property.
                if (deviceType == DeviceType.SystemOptions)
                {
                    var serviceController = await WindowsServiceManager.GetServiceControllerAsync();
                    dynamic dynamicConfigData = configData;
                    if (serviceController != null && serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        dynamicConfigData.DoBackupWithUms = true;
                    }
                    else
                    {
                        dynamicConfigData.DoBackupWithUms = false;
                    }

                    return dynamicConfigData;
                }

                return configData;
            }

            return null;
        }

        /// <summary>
        /// Saves one config subtype for a controller and marks it for a post-commit sync; the
        /// Completed handler is attached first so the sync follows the commit.
        /// </summary>
        public async Task CreateOrEditControllerConfig(CreateOrEditControllerConfigDto input)
        {
            _unitOfWorkManager.Current.Completed += Current_Completed;

            try
            {
                //add audit log
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
                // Audit state is initialised before the stored config is read, so the edit branch
                // below can compare old values against the input.
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, type: DbActionType.Update);

                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id && x.SubType == (int)input.Type);

                //add new
                if (deviceConfig == null)
                {
                    // A new row gets no per-field change logs; only existing rows go through the
                    // comparison branch.
                    deviceConfig = new DeviceConfig();
                    deviceConfig.DeviceId = input.Id;
                    deviceConfig.TenantId = AbpSession.TenantId;
                    deviceConfig.SubType = (int)input.Type;
                }
                else
                {
                    //edit
                    switch (input.Type)
                    {
                        // SystemOptions, UltraSyncOptions, BatteryTest and ClockCorrection get
                        // type-specific audit handling; every other subtype goes straight to the
                        // generic change logs below.
                        case DeviceType.SystemOptions:
                            _auditHelper.HandleSystemOptionsFlagsAndEnums(input, umsDevice, deviceConfig);
                            break;
                        case DeviceType.UltraSyncOptions:
                            _auditHelper.HandleUltraSyncOptionsFlags(input, umsDevice, deviceConfig);
                            break;
                        case DeviceType.BatteryTest:
                            _auditHelper.HandleBatteryTestEnums(input, umsDevice, deviceConfig);
                            break;
                        case DeviceType.ClockCorrection:
                            _auditHelper.HandleClockCorrectionAndDstEnums(input, umsDevice, deviceConfig);
                            break;
                        case DeviceType.SummaryEventFlags:
                            break;
                        case DeviceType.AutoReset:
                            break;
                        default:
                            break;
                    }

                    // Runs for every edit, after any type-specific handling.
                    _auditHelper.AddChangeLogs(deviceConfig);
                }

                // The property is copied into a local because a property cannot be passed by ref;
                // the encrypted object is then written back before serialising.
                if (input.Type == DeviceType.UltraSyncOptions)
                {
                    object cfgData = input.ConfigData;
                    EncryptUltraSycOptionsSecrets(ref cfgData);
                    input.ConfigData = cfgData;
                }

                var handler = ConfigDataFactory.Instance.GetHandler(input.Type, 0);
                // InsertOrUpdateAsync covers both the new and the existing row, and the sync uid
                // is then built from the subtype and controller id.
                deviceConfig.ConfigData = handler.Serialise(input.ConfigData);
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);

                //sync config
                _configUid = UidHelper.BuildDeviceUid(input.Type, input.Id);

            }
            catch (JsonException ex)
            {
                // Only JSON parse errors are turned into a FormatInvalid user message; other
                // exceptions propagate unchanged.
                throw new UserFriendlyException((int)ExceptionType.FormatInvalid, ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, keeping the resource manager's order.
        /// </summary>
        public Task<IList<SupportTimeZoneDto>> GetSupportTimeZones()
        {
            var timeZones = _serviceWmsPlusResourceManager.GetSupportTimeZoneInfos();
            var dtos = new List<SupportTimeZoneDto>();
            foreach (var timeZone in timeZones)
            {
                dtos.Add(new SupportTimeZoneDto { Id = timeZone.Id, DisplayName = timeZone.DisplayName });
            }

            return Task.FromResult<IList<SupportTimeZoneDto>>(dtos);
        }
        #endregion

        /// <summary>
        /// Expands status filters into the concrete device types to query; a null list yields an
        /// empty list. For example, [MZ_Group, Panel] gives [MZ, MZI, MZO, Panel]. Duplicates are
        /// kept, so Supervisory_Relay and Discovery together add Supervisory_Relay_Virtual twice.
        /// </summary>
        public static IList<DeviceType> GetFilteredDeviceTypes(IList<StatusFilter> statusFilers)
        {
            List<DeviceType> deviceTypes = [];
            if (statusFilers != null)
            {
                foreach (StatusFilter statusFilter in statusFilers)
                {
                    switch (statusFilter.DeviceType)
                    {
                        case DeviceType.MZ_Group:
                            {
                                deviceTypes.Add(DeviceType.MZ);
                                deviceTypes.Add(DeviceType.MZI);
                                deviceTypes.Add(DeviceType.MZO);
                            }
                            break;
                        case DeviceType.TCC_Group:
                            {
                                deviceTypes.Add(DeviceType.TCC);
                                deviceTypes.Add(DeviceType.TCC_IN);
                                deviceTypes.Add(DeviceType.TCC_OUT);
                            }
                            break;
                        case DeviceType.Supervisory_Relay:
                            {
                                deviceTypes.Add(DeviceType.Supervisory_Relay);
                                deviceTypes.Add(DeviceType.Supervisory_Relay_Virtual);
                            }
                            break;
                        case DeviceType.Discovery:
                            {
                                deviceTypes.Add(DeviceType.All1);
                                deviceTypes.Add(DeviceType.All2);
                                deviceTypes.Add(DeviceType.All3);
                                deviceTypes.Add(DeviceType.All4);
                                deviceTypes.Add(DeviceType.All5);
                                deviceTypes.Add(DeviceType.HWI);
                                deviceTypes.Add(DeviceType.Supervisory_Relay_Virtual);
                            }
                            break;
                        default:
                            {
                                deviceTypes.Add(statusFilter.DeviceType);
                            }
                            break;
                    }
                }
            }

            return deviceTypes;
        }

        /// <summary>
        /// Unlike the type expansion, a null list here throws; each filter adds its EventCode as an
        /// int, duplicates included.
        /// </summary>
        public static IList<int> GetFilteredStatus(IList<StatusFilter> statusFilers)
        {
            List<int> statusList = [];
            foreach (StatusFilter statusFilter in statusFilers)
            {
                statusList.Add((int)statusFilter.EventCode);
            }

            return statusList;
        }

        /// <summary>
        /// In select-all mode the count comes from recomputing the selection with an empty input
        /// instead of from the stored selection.
        /// </summary>
        public override async Task<int> GetSelectedCount()
        {
            var isSelectAll = await IsSelectAll();
            if (isSelectAll)
            {
                return await UpdateSelectAll(new GetWmsDevicesInput(), false);
            }

            return await base.GetSelectedCount();
        }

        /// <summary>
        /// Returns true as soon as any slot number in the inclusive range min..max has a non-empty
        /// assignment; keys are decimal strings. For example, range 3..5 with Assignments {"4": 2}
        /// returns true at i = 4. No stored row, or min greater than max, returns false.
        /// </summary>
        protected async Task<bool> CheckAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == controllerId && x.SubType == (int)deviceType);

            if (deviceConfig != null)
            {
                AssignmentsData obj;

                // ACU data goes through its config handler and counts a slot as used when its
                // value is not NotFitted; every other subtype is read as plain JSON and counts any
                // non-zero value.
                if (deviceType == DeviceType.ACU)
                {
                    var handlerData = ConfigDataFactory.Instance.GetHandler(deviceType, 0);
                    var configData = handlerData.Deserialise(deviceConfig.ConfigData);

                    obj = configData as AssignmentsData;
                }
                else
                {
                    obj = JsonSerializer.Deserialize<AssignmentsData>(deviceConfig.ConfigData);
                }

                for (var i = deviceRangeMin; i <= deviceRangeMax; i++)
                {
                    if (deviceType == DeviceType.ACU)
                    {
                        if (obj.Assignments.ContainsKey(i.ToString()) && (int)obj.Assignments[i.ToString()] != ((int)AcuType.NotFitted))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (obj.Assignments.ContainsKey(i.ToString()) && obj.Assignments[i.ToString()] != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same range test as the non-ACU branch above, breaking out on the first slot number with
        /// a non-zero assignment.
        /// </summary>
        protected async Task<bool> CheckTimezoneAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            var mayCauseChange = false;
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == controllerId && x.SubType == (int)deviceType);

            if (deviceConfig != null)
            {
                var obj = JsonSerializer.Deserialize<AssignmentsData>(deviceConfig.ConfigData);

                for (var i = deviceRangeMin; i <= deviceRangeMax; i++)
                {
                    if (obj.Assignments.ContainsKey(i.ToString()) && obj.Assignments[i.ToString()] != 0)
                    {
                        mayCauseChange = true;
                        break;
                    }
                }
            }

            return mayCauseChange;
        }

        /// <summary>
        /// Filter must be non-null, and a config row with DeviceId 0 must exist for the type, or
        /// the method throws.
        /// </summary>
        protected async Task<IQueryable<UmsDeviceConfigCommon>> GetAllUnassignedQuery(ListCommonInput input, DeviceType deviceType)
        {
            var rangeMax = input.Filter.Split('|');
            // Walking from the end, each non-blank part becomes itself joined with all later parts
            // as already rewritten; for example, "1|2|3" becomes ["1233", "23", "3"], and "1||3"
            // becomes ["13", "", "3"].
            for (var i = rangeMax.Length - 1; i >= 0; i--)
            {
                if (!rangeMax[i].IsNullOrWhiteSpace())
                {
                    rangeMax[i] = string.Join("", rangeMax[i..]);
                }
            }

            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == 0 && x.SubType == (int)deviceType);
            var obj = JsonSerializer.Deserialize<AssignmentsData>(deviceConfig.ConfigData);
            var unassignedOutputs = new List<UmsDeviceConfigCommon>();
            // A key is kept only when its assignment is 0 and it equals one of the rewritten
            // parts; keys must parse as int, and the name falls back to the key when there is no
            // hardware name.
            foreach (var key in obj.Assignments.Keys)
            {
                if (obj.Assignments[key] == 0)
                {
                    if (rangeMax.Contains(key))
                    {

                        unassignedOutputs.Add(new UmsDeviceConfigCommon
                        {
                            Id = int.Parse(key),
                            Name = obj.HardwareNames != null && obj.HardwareNames.ContainsKey(key) ? obj.HardwareNames[key] : key
                        });
                    }
                }
            }
            // The whole filter string is also matched, case-insensitively, against each name.
            return unassignedOutputs.AsQueryable()
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.ToLower().Contains(input.Filter.ToLower()));
        }

        /// <summary>
        /// Throws with the id in the message when the device is missing; otherwise the mapped DTO's
        /// service dates are converted before returning.
        /// </summary>
        public async Task<DeviceAssetDto> GetDeviceAssetForEdit(EntityDto input)
        {
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (umsDevice == null)
            {
                throw new UserFriendlyException((int)ExceptionType.RecordNotExists, $"Record {input.Id} does not exist");
            }

            var deviceAssetDto = ObjectMapper.Map<DeviceAssetDto>(umsDevice);

            ConvertDatetimeToUtc(deviceAssetDto);

            return deviceAssetDto;
        }

        /// <summary>
        /// Passes both service dates through TcUtility.ConvertDatetimeToUtc and writes the results
        /// back into the same DTO.
        /// </summary>
        private void ConvertDatetimeToUtc(DeviceAssetDto input)
        {
            input.LastServiced = TcUtility.ConvertDatetimeToUtc(input.LastServiced);
            input.NextServiceDue = TcUtility.ConvertDatetimeToUtc(input.NextServiceDue);
        }

        /// <summary>
        /// Ids of zero or less, and unknown ids, are ignored with no error; the changes on the
        /// tracked entity are saved when the unit of work completes.
        /// </summary>
        public async Task AddOrUpdateAssetDetails(DeviceAssetDto input)
        {
            if (input.Id > 0)
            {
                var umsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
                if (umsDevice != null)
                {
                    // Converted before the audit so the logged values and the stored values are
                    // the same converted dates.
                    ConvertDatetimeToUtc(input); //important

                    // The audit runs before the fields are assigned, so it still sees the old
                    // values on the entity.
                    await _auditHelper.AddAssetDetailsLog(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, type: DbActionType.Update);

                    umsDevice.AssetType = input.AssetType;
                    umsDevice.LastServiced = input.LastServiced;
                    umsDevice.NextServiceDue = input.NextServiceDue;
                    umsDevice.Manufacturer = input.Manufacturer;
                    umsDevice.ModelPartNumber = input.ModelPartNumber;
                    umsDevice.Description = input.Description;
                    umsDevice.InstalledBy = input.InstalledBy;
                }
            }
        }

        /// <summary>
        /// Allowed conversions: Discovery from DA6101; Supervised from DA6003 or DA6006; Nac from
        /// DA6003, DA6006 or DA6101; Switch from SIM8803. Any other pair returns false.
        /// </summary>
        private bool ValidateTarget(DgpModel sourceType, ConvertDeviceType targetType)
        {
            switch (targetType)
            {
                case ConvertDeviceType.Discovery:

                    if (sourceType == DgpModel.DA6101)
                    {
                        return true;
                    }
                    break;
                case ConvertDeviceType.Supervised:
                    if (sourceType == DgpModel.DA6003 || sourceType == DgpModel.DA6006)
                    {
                        return true;
                    }
                    break;
                case ConvertDeviceType.Nac:
                    if (sourceType == DgpModel.DA6003
                        || sourceType == DgpModel.DA6006 || sourceType == DgpModel.DA6101)
                    {
                        return true;
                    }
                    break;
                case ConvertDeviceType.Switch:
                    if (sourceType == DgpModel.SIM8803)
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        private bool ValidateNacConversion(Device umsDevice)
        {
            return true;
        }

        /// <summary>
        /// Returns true when the controller's non-deleted UltraSyncOptions config has an enabled
        /// Ethernet or radio path whose comm path equals no; for example, EthernetPathEnabled true
        /// with EthernetCommPath 2 and no = 2 returns true. A null no, no row, no interface
        /// settings, or an unset or disabled path gives false.
        /// </summary>
        private async Task<bool> UsedByUltrasync(int? no, int controllerId)
        {
            var ret = false;
            if (no.HasValue)
            {
                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == controllerId && x.SubType == (int)DeviceType.UltraSyncOptions);
                if (deviceConfig != null)
                {
                    UltraSyncOptionsData configData = JsonSerializer.Deserialize<UltraSyncOptionsData>(deviceConfig.ConfigData);
                    if (configData?.InterfaceSettingsData != null)
                    {
                        if (configData.InterfaceSettingsData.EthernetPathEnabled.HasValue)
                        {
                            if (configData.InterfaceSettingsData.EthernetPathEnabled.Value && configData.InterfaceSettingsData.EthernetCommPath == no.Value)
                            {
                                return true;
                            }
                        }
                        if (configData.InterfaceSettingsData.RadioPathEnabled.HasValue)
                        {
                            if (configData.InterfaceSettingsData.RadioPathEnabled.Value && configData.InterfaceSettingsData.RadioCommPath == no.Value)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        private async Task<bool> ValidateDiscoveryConversion(Device umsDevice)
        {
            return true;

        }

        /// <summary>
        /// A failed Discovery check throws a user-facing message, a failed Nac check returns false,
        /// and any other target leaves the result false.
        /// </summary>
        private async Task<bool> ValidateHelper(Device umsDevice, ConvertDeviceType targetType)
        {
            var ret = false;
            if (targetType == ConvertDeviceType.Discovery)
            {
                ret = await ValidateDiscoveryConversion(umsDevice);
                if (!ret)
                {
                    throw new UserFriendlyException((int)ExceptionType.Check, L("ConvertDiscoveryDeviceExistsMsg"));
                }
            }
            else if (targetType == ConvertDeviceType.Nac)
            {
                ret = ValidateNacConversion(umsDevice);
                if (!ret)
                {
                    return false;
                }
            }

            return ret;

        }
    }
}
