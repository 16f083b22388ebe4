/*
 * Lets callers list firmware from the firmware service, list the control commands they may use,
 * ask panels to send or retrieve configuration, recall status over device ranges, and dispatch
 * control commands. Most operations work out device UIDs with UidHelper, check permissions
 * (IsPermissionGranted, PermissionChecker or CheckAllowedRegionPermission), and then send a
 * message through PanelCommsServiceClient. CommonDeviceControl handles a few commands itself
 * before passing them to the base class: tenant association, comms path enable or disable,
 * firmware path checks, and fanning out status updates. The field _updatedUid links
 * EnableOrDisableCommsPathAsync to a unit-of-work Completed handler, so the follow-up config
 * request goes out only after the unit of work completes.
 */
using quadavan.DeviceControls.Dtos;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using System;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Firmware;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using Abp.Linq.Extensions;
using Abp.Domain.Uow;
using quadavan.ServiceCore.Api;
using quadavan.Core.Shared;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Abp.Web.Models;
using static NUglify.Helpers.NUglifyExtensions;
using Abp.Extensions;
using quadavan.Authorization.Roles;
using Abp.Application.Services.Dto;
using quadavan.Authorization;

namespace quadavan.DeviceControls
{
    [AbpAuthorize(AppPermissions.Pages_DeviceStatuses)]
    public partial class DeviceControlAppService : DeviceControlBase, IDeviceControlAppService
    {
        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IRepository<DeviceConfig> _deviceConfigRepository;
        private IS3FirmwareService _s3FirmwareService;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Uid of the last device whose Enabled flag was changed. It is instance state, and the
        /// Completed handler reads it when the unit of work finishes, not when the handler is
        /// registered.
        /// </summary>
        private string _updatedUid;

        public DeviceControlAppService(IServiceResourceManager serviceResourceManager,
            IServicePermissionManager servicePermissionManager,
            IRepository<DeviceConfig> deviceConfigRepository,
            IUnitOfWorkManager unitOfWorkManager,
            S3ClientService s3FirmwareService,
            IRepository<Device> deviceRepository,
            IRepository<CustomMap> customMapRepository
        ) : base (customMapRepository)
        {
            _serviceResourceManager = serviceResourceManager;
            _servicePermissionManager = servicePermissionManager;
            _deviceConfigRepository = deviceConfigRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _s3FirmwareService = s3FirmwareService;
            _deviceRepository = deviceRepository;
            _customMapRepository = customMapRepository;
        }

        /// <summary>
        /// Returns firmware for the type matching the device's UID. Entries are copied without
        /// beta_password, unlike GetAvailableFirmwares. A null result from the firmware service
        /// gives an empty list, not null.
        /// </summary>
        public async Task<SupportFirmwaresDto> GetSupportFirmwares(GetSupportFirmwaresDto input)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(input.DeviceUid);
            FirmwareType firmwareType = FirmwareType.Unknown;
            // Only LDR, MTR and NAC map to a firmware type. Any other device type leaves
            // FirmwareType.Unknown, which is passed to the firmware service as is.
            switch (deviceType)
            {
                case DeviceType.LDR:
                    firmwareType = FirmwareType.ASI;
                    break;
                case DeviceType.MTR:
                    firmwareType = FirmwareType.Dialler;
                    break;
                case DeviceType.NAC:
                    firmwareType = FirmwareType.DGP;
                    break;
            }

            var availableFirmwares = await _s3FirmwareService.GetAvailableFirmwares(firmwareType);

            var filteredResult = new SupportFirmwaresDto();
            filteredResult.SupportFirmwares = new List<SupportFirmwareInfo>();
            if (availableFirmwares != null)
            {
                availableFirmwares.ForEach(fw =>
                {
                    filteredResult.SupportFirmwares.Add(new SupportFirmwareInfo()
                    {
                        version = fw.version,
                        file_description = fw.file_description,
                        release_type = fw.release_type,
                        status_type = fw.status_type,
                        firmware_type = fw.firmware_type,
                        path = fw.path
                    });
                });
            }

            return filteredResult;
        }

        public async Task<SupportFirmwaresDto> GetAvailableFirmwares()
        {
            // Asks for FirmwareType.Unknown instead of one type, and copies beta_password into
            // each entry.
            var availableFirmwares = await _s3FirmwareService.GetAvailableFirmwares(FirmwareType.Unknown);

            var filteredResult = new SupportFirmwaresDto();
            filteredResult.SupportFirmwares = new List<SupportFirmwareInfo>();
            if (availableFirmwares != null)
            {
                availableFirmwares.ForEach(fw =>
                {
                    filteredResult.SupportFirmwares.Add(new SupportFirmwareInfo()
                    {
                        version = fw.version,
                        file_description = fw.file_description,
                        release_type = fw.release_type,
                        status_type = fw.status_type,
                        firmware_type = fw.firmware_type,
                        beta_password = fw.beta_password,
                        path = fw.path
                    });
                });
            }

            return filteredResult;
        }

        public async Task<FirmwareReleaseNotes> GetFirmwareReleaseNotes(string firmwarePath)
        {
            // The release notes come back as a single string wrapped in a DTO.
            var releaseNotes = await _s3FirmwareService.GetFirmwareReleaseNotes(firmwarePath);
            return new FirmwareReleaseNotes() { release_notes = releaseNotes };
        }

        /// <summary>
        /// Works synchronously and returns an already-completed task through TaskCompletionSource.
        /// A command stays in the list only if the current user holds that command's own
        /// Permission. A null command list gives an empty list.
        /// </summary>
        public Task<SupportCommandsDto> GetSupportCommandsByType(SupportCommandsRequestDto input)
        {
            var list = _serviceResourceManager.GetCommandList(input.DeviceType);

            var tcs = new TaskCompletionSource<SupportCommandsDto>();

            var filteredResult = new SupportCommandsDto();
            filteredResult.SupportCommands = new List<SupportCommandInfo>();
            if (list != null)
            {
                list.ForEach(cmd =>
                {
                    if (PermissionChecker.IsGranted(cmd.Permission))
                    {
                        filteredResult.SupportCommands.Add(cmd);
                    }
                });
            }

            tcs.SetResult(filteredResult);

            return tcs.Task;
        }

        /// <summary>
        /// Starts from the permission-filtered command list for the device type, then removes
        /// commands that the specific model or type does not support.
        /// </summary>
        public async Task<SupportCommandsDto> GetSupportCommands(StatusControlRequestDto input)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(input.DeviceUid);
            var supportCommandsWithRoles = await GetSupportCommandsByType(new SupportCommandsRequestDto() { DeviceType = deviceType });

            // Only NAC and ASI need the device record. If no record matches the UID, no model
            // filtering is done and ClearAlarms stays.
            if (deviceType == DeviceType.NAC || deviceType == DeviceType.ASI)
            {
                var device = await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == input.DeviceUid);
                if (device != null)
                {

                    // contain threats only feature
                    if (((deviceType == DeviceType.ASI) && (device.Model != 20)) ||
                        ((deviceType == DeviceType.NAC) && (device.Model != 14) && (device.Model != 17) && (device.Model != 18)))
                    {
                        // Worked cases: an ASI device with Model 20, or a NAC device with Model
                        // 14, 17 or 18, keeps ClearAlarms. An ASI device with Model 21 or a NAC
                        // device with Model 15 loses it.
                        supportCommandsWithRoles.SupportCommands = supportCommandsWithRoles.SupportCommands.Select(x => x).Where(x => x.ControlCommand != ControlCommand.ClearAlarms).ToList();
                    }
                }
            }

            if (deviceType == DeviceType.LEN)
            {
                // LEN devices never get ClearFaults, whatever their model.
                supportCommandsWithRoles.SupportCommands = supportCommandsWithRoles.SupportCommands.Select(x => x).Where(x => x.ControlCommand != ControlCommand.ClearFaults).ToList();
            }

            return supportCommandsWithRoles;
        }

        public async Task SendDeviceConfig(SendRetrieveDeviceConfigDto sendDeviceConfigDto)
        {
            // Send and retrieve share one path and differ only in the control command passed on.
            await ProcessCommonSendRetrieveConfig(sendDeviceConfigDto, ControlCommand.SendConfigRequest);
        }

        public async Task RetrieveDeviceConfig(SendRetrieveDeviceConfigDto retrieveDeviceConfigDto)
        {
            // Retrieval is sent with ControlCommand.RetrieveConfigResponse, which
            // ProcessSendRetrieveRequest treats as "not a send".
            await ProcessCommonSendRetrieveConfig(retrieveDeviceConfigDto, ControlCommand.RetrieveConfigResponse);
        }

        private async Task ProcessCommonSendRetrieveConfig(SendRetrieveDeviceConfigDto commonDto, ControlCommand controlCommand)
        {
            // A null DTO or a null UID list is rejected. An empty list passes the check and sends
            // nothing.
            if (commonDto == null || commonDto.DevideUids == null)
            {
                throw new UserFriendlyException((int)ErrorCode.MissingRequiredParameter, L("MissingRequiredParameter"));
            }

            // UIDs are handled one after another, each awaited. An exception on one UID, such as a
            // permission failure, stops the remaining ones.
            foreach (var uid in commonDto.DevideUids)
            {
                List<ActionParameter> parameters = new List<ActionParameter>();
                var deviceType = UidHelper.GetDeviceType(uid);
                if (deviceType == DeviceType.ASI)
                {
                    // Only ASI targets carry the OptionRadio parameter. A null Option is sent as
                    // "0".
                    parameters.Add(new ActionParameter()
                    {
                        ActionParameterType = ActionParameterType.OptionRadio,
                        Value = commonDto.Option == null ? "0" : commonDto.Option.ToString()
                    });
                }
                await ProcessSendRetrieveRequest(new DeviceCommandAction()
                {
                    ControlCommand = controlCommand,
                    DeviceUid = uid,
                    ExtraParameters = parameters
                });
            }
        }

        /// <summary>
        /// APP_MOBILE requests become a retrieve aimed at the ASI UID built from 0 and
        /// ControllerId, carrying the radio option. Every other type sends a start/end UID range
        /// directly to the comms client.
        /// </summary>
        public async Task RetrieveRangeDeviceConfig(RetrieveRangeDeviceConfigDto dto)
        {
            if (dto.DeviceType == DeviceType.APP_MOBILE)
            {
                var parameters = new List<ActionParameter>();
                parameters.Add(new ActionParameter()
                {
                    ActionParameterType = ActionParameterType.OptionRadio,
                    Value = dto.Option == null ? "0" : dto.Option.ToString()
                });

                await ProcessSendRetrieveRequest(new DeviceCommandAction()
                {
                    ControlCommand = ControlCommand.RetrieveConfigResponse,
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ASI, 0, dto.ControllerId),
                    ExtraParameters = parameters
                });
            }
            else
            {
                if (dto.StartRecord == null)
                {
                    // A missing StartRecord defaults to record 0.
                    dto.StartRecord = 0;
                }

                // The four-argument UID form is used only when ParentAddress is above 0. A null
                // ParentAddress makes the lifted comparison false, so the three-argument form is
                // used.
                var startUid = dto.ParentAddress > 0 ? UidHelper.BuildDeviceUid(dto.DeviceType, dto.ControllerId, dto.ParentAddress.Value, dto.StartRecord.Value) : UidHelper.BuildDeviceUid(dto.DeviceType, dto.ControllerId, dto.StartRecord.Value);
                var endUid = startUid;
                // A null or non-positive EndRecord leaves endUid equal to startUid, so one record
                // is retrieved. For example, StartRecord 2 with EndRecord 5 asks for records 2 to
                // 5.
                if (dto.EndRecord > 0)
                {
                    endUid = dto.ParentAddress > 0 ? UidHelper.BuildDeviceUid(dto.DeviceType, dto.ControllerId, dto.ParentAddress.Value, dto.EndRecord.Value) : UidHelper.BuildDeviceUid(dto.DeviceType, dto.ControllerId, dto.EndRecord.Value);
                }

                await PanelCommsServiceClient.RetrieveConfigRequestAsync(startUid, endUid);
            }
        }

        /// <summary>
        /// Returns the comms client task directly without awaiting it, so callers await the send
        /// itself.
        /// </summary>
        private Task<string> ProcessSendRetrieveRequest(DeviceCommandAction input)
        {
            // for controller only
            string targetControllerUid = input.DeviceUid;

            // Only ASI targets are permission-checked here. A denied action throws NotPermitted,
            // and an allowed one has its target UID rebuilt by ControlHelper from the whole
            // action.
            if (UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.ASI)
            {
                if (!IsPermissionGranted(input))
                {
                    throw new UserFriendlyException((int)ErrorCode.NotPermitted, L("UnauthorisedAction"));
                }

                targetControllerUid = ControlHelper.BuildControllerSendRetrieveRequestUid(input);
            }

            // SendConfigRequest is sent as a RequestNextMessage config message. Any other command
            // becomes a retrieve with a null end UID, meaning a single target.
            if (input.ControlCommand == ControlCommand.SendConfigRequest)
            {
                return PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
                {
                    ConfigCommand = ConfigCommand.RequestNextMessage,
                    DeviceUid = targetControllerUid
                });
            }
            else
            {
                return PanelCommsServiceClient.RetrieveConfigRequestAsync(targetControllerUid, null);
            }
        }

        /// <summary>
        /// Requires an active unit of work, because the handler is attached to
        /// _unitOfWorkManager.Current.
        /// </summary>
        private async Task EnableOrDisableCommsPathAsync(string uid, bool enabled)
        {
            var target = await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == uid);
            // The Enabled change is made on the tracked entity and is saved when the unit of work
            // saves. A missing device changes nothing and does not set _updatedUid in this call.
            if (target != null)
            {
                target.Enabled = enabled;
                _updatedUid = uid;
            }

            // Running the config request in Completed means the panel is asked for its next
            // message only after the change has been committed. The handler skips sending when
            // _updatedUid is null or empty.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!string.IsNullOrEmpty(_updatedUid))
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
                    {
                        ConfigCommand = ConfigCommand.RequestNextMessage,
                        DeviceUid = _updatedUid
                    });
                }
            };
        }

        public override async Task<string> CommonDeviceControl(DeviceCommandAction input)
        {
            // Every target except the AllControllers pseudo-type must exist as a device record, or
            // ServerObjectNotFound is thrown. The user must also pass the region check for that
            // device's region.
            if (UidHelper.GetDeviceType(input.DeviceUid) != DeviceType.AllControllers)
            {
                var device = await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == input.DeviceUid);
                if (device == null)
                {
                    throw new UserFriendlyException((int)ErrorCode.ServerObjectNotFound, L("RecordNotExists"));
                }
                await CheckAllowedRegionPermission(device.RegionId);

            }

            // Tenant association runs only for ASI targets, only with no current tenant id (host
            // context), and only for the ASIAssociation command.
            if ((UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.ASI) &&
                (CurrentUnitOfWork.GetTenantId() == null) &&
                (input.ControlCommand == ControlCommand.ASIAssociation))
            {

                var parentId = UidHelper.GetControllerId(input.DeviceUid);
                var tenantId = ControlHelper.ParseParameterNumber(input.ExtraParameters, ActionParameterType.OptionTenant);

                // The controller row (Id == parentId) and its children (ParentId == parentId) get
                // the parsed tenant id. If the tenant id is 0 or less, the always-false predicate
                // matches no rows, so nothing changes. The command still goes on to the base class
                // either way.
                _deviceRepository.GetAll()
                    .WhereIf(tenantId <= 0, e => false)
                    .WhereIf(true, e => e.ParentId == parentId || e.Id == parentId)
                    .ForEach(x =>
                    {
                        x.TenantId = tenantId;
                    });
            }
            // device coms path support enable and disable
            else if ((UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.MNS) &&
                ((input.ControlCommand == ControlCommand.EnableDevice) || (input.ControlCommand == ControlCommand.DisableDevice)))
            {

                // The enable flag comes from the command: EnableDevice gives true and
                // DisableDevice gives false.
                await EnableOrDisableCommsPathAsync(input.DeviceUid, input.ControlCommand == ControlCommand.EnableDevice);
            }
            else if (input.ControlCommand == ControlCommand.UpdateFirmware)
            {
                var path = ControlHelper.ParseParameter(input.ExtraParameters, ActionParameterType.OptionString);
                // Firmware updates only check that an OptionString path is present. A blank path
                // throws InvalidFirmware, and a valid path falls through to the base class.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new UserFriendlyException((int)ErrorCode.InValidParameters, L("InvalidFirmware"), path);
                }
            }

            else if (input.ControlCommand == ControlCommand.UpdateStatus)
            {
                // UpdateStatus is expanded into per-device actions for every device under the
                // controller. Each action goes back through this method, so each one gets its own
                // existence and region checks.
                var actionList = new List<DeviceCommandAction>();

                var controllerId = UidHelper.GetControllerId(input.DeviceUid);
                var alldevice = await GetAllDevicesForThisContorller(controllerId, _deviceRepository);
                actionList.AddRange(ParseUpdateStatusDeviceActions(alldevice));

                string response = null;
                foreach (var updateAction in actionList)
                {
                    updateAction.UserId = input.UserId;
                    updateAction.TenantId = input.TenantId;
                    // The command text is a localisation key made of "C" plus the command's
                    // declared name.
                    updateAction.CommandText = L($"C{updateAction.ControlCommand.DeclaredName()}");

                    var res = await CommonDeviceControl(updateAction);
                    // Only the first response is kept. The rest are discarded.
                    if (response == null)
                    {
                        response = res;
                    }
                }

                // No actions, or only null responses, give an empty string instead of null.
                return response  == null ? "" : response;
            }

            // Commands not handled above, including tenant association, comms path changes and
            // firmware updates after their local steps, are all passed to the base implementation.
            return await base.CommonDeviceControl(input);
        }

        public async Task RecallDeviceStatusRange(StatusRangeDto statusRangeDto)
        {

            // A null region filter means the user is not limited by region (see the query below).
            var fitleredRegionIds = await GetRegionIdsFilterAsync();

            var actionList = new List<DeviceCommandAction>();
            //add check permission
            var checkPermisssionUid = UidHelper.BuildDeviceUid(statusRangeDto.DeviceType, statusRangeDto.ControllerId, 0);
            var deviceCommandAction = new DeviceCommandAction() { DeviceUid = checkPermisssionUid, ControlCommand= ControlCommand.RecallStatus };
            // Permission is checked once, against device number 0 of the requested type on the
            // controller, not against each device in the ranges.
            if (!IsPermissionGranted(deviceCommandAction))
            {
                throw new UserFriendlyException((int)ErrorCode.NotPermitted, L("UnauthorisedAction"));
            }

            // DeviceRanges is a comma-separated list of numbers or "start-end" pairs. For example,
            // "1-5,8" covers addresses 1 to 5 and then 8 to 8. An item that is not a number, a
            // reversed pair like "5-1", or an empty item throws InvalidParameter.
            var deviceRanges = statusRangeDto.DeviceRanges.Split(',');
            foreach (var str in deviceRanges)
            {
                var range = str.Split('-');
                if (range.Length > 0)
                {
                    int startNo;
                    if (!int.TryParse(range[0], out startNo))
                    {
                        throw new UserFriendlyException((int)ErrorCode.InValidParameters, L("InvalidParameter"));

                    }

                    int endNo = startNo;

                    if (range.Length > 1)
                    {
                        if (!int.TryParse(range[1], out endNo))
                        {
                            throw new UserFriendlyException((int)ErrorCode.InValidParameters, L("InvalidParameter"));
                        }

                        if (endNo < startNo)
                        {
                            throw new UserFriendlyException((int)ErrorCode.InValidParameters, L("InvalidParameter"));
                        }
                    }

                   // DG is queried as DGP. Zone requests leave out EnableDisableDevice types, and
                   // NAC number 16 on this controller is always left out.
                   DeviceType deviceType = (statusRangeDto.DeviceType == DeviceType.DG) ? DeviceType.DGP : statusRangeDto.DeviceType;
                    var filteredDeviceTypes = GetMatchedDeviceTypes(deviceType);
                    if (statusRangeDto.DeviceType == DeviceType.Zone)
                    {
                        filteredDeviceTypes.Remove(DeviceType.EnableDisableDevice);
                    }

                    var excludeNacDGPUid = UidHelper.BuildDeviceUid(DeviceType.NAC, statusRangeDto.ControllerId, 16);

                    // A device matches if it is the controller itself, or a child of that
                    // controller whose Address is within the range. It must also pass the region
                    // filter: no filter, no region on the device, or a region in the filter list.
                    var query = _deviceRepository.GetAll().Where(dev => filteredDeviceTypes.Contains(dev.Type) && dev.DeviceUid != excludeNacDGPUid &&
                    ((dev.Id == statusRangeDto.ControllerId) || (dev.ParentId == statusRangeDto.ControllerId && dev.Address >= startNo && dev.Address <= endNo))
                    && ((fitleredRegionIds == null) || (dev.RegionId == null) || fitleredRegionIds.Contains((int)dev.RegionId))).Select(dev => dev.DeviceUid);

                    if (query.Any())
                    {
                        var batchList = await query.ToListAsync();
                        var actions = ParseUpdateStatusDeviceActions(batchList);

                        // For DG, DGP and DGL, each action UID, and the UID in its first extra
                        // parameter, is rebuilt as the requested type on this controller, keeping
                        // the device number.
                        if ((statusRangeDto.DeviceType == DeviceType.DG) ||
                            (statusRangeDto.DeviceType == DeviceType.DGP) ||
                            (statusRangeDto.DeviceType == DeviceType.DGL))
                        {
                            foreach (var updateAction in actions)
                            {
                                updateAction.DeviceUid = UidHelper.BuildDeviceUid(statusRangeDto.DeviceType, statusRangeDto.ControllerId, UidHelper.GetDeviceNumber(updateAction.DeviceUid));

                                if (updateAction.ExtraParameters != null)
                                {
                                    string uid = updateAction.ExtraParameters.ElementAt(0).Value;
                                    uid = UidHelper.BuildDeviceUid(statusRangeDto.DeviceType, statusRangeDto.ControllerId, UidHelper.GetDeviceNumber(uid));
                                    updateAction.ExtraParameters.ElementAt(0).Value = uid;
                                }
                            }
                        }
                        actionList.AddRange(actions);
                    }
                }
            }

            if (actionList.Count > 0)
            {
                // All actions from all ranges go to the panel in one message, timestamped with UTC
                // ticks.
                await PanelCommsServiceClient.DeviceActionRequestAsync(new DeviceActionMsg()
                {
                    ControllerId = statusRangeDto.ControllerId,
                    Actions = actionList,
                    TimeStamped = DateTime.UtcNow.Ticks
                });

                // For ASI, the action event is raised against the controller's own ASI UID with no
                // range text.
                if (statusRangeDto.DeviceType == DeviceType.ASI)
                {
                    checkPermisssionUid = UidHelper.BuildDeviceUid(DeviceType.ASI, 0, statusRangeDto.ControllerId);
                    statusRangeDto.DeviceRanges = null;
                }
                await RaiseActionEventAsync(ControlCommand.RecallStatus, checkPermisssionUid, statusRangeDto.DeviceRanges);
            }
            else
            {
                // If no range matched any visible device, the request fails instead of sending an
                // empty message.
                throw new UserFriendlyException((int)ErrorCode.InValidParameters, L("DeviceNotExistOrNoPermission"));
            }
        }

        [HttpPost]
        public Task UpdateActionSelection(ActionSelectionDto input)
        {
            // Delegates directly to the base implementation.
            return base.UpdateActionSelectionBase(input);
        }
    }
}
