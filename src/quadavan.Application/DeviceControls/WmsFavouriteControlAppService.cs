/*
 * Manages "favourite" devices: it creates and edits them and runs the commands the current user
 * has selected for them. CreateOrEdit picks Create or Update by id. Both write a Device of type
 * Favourites and a DeviceConfig whose ConfigData is JSON built by ParseFavouriteDto from the input
 * filters and the user's FavouriteActionSelection custom-map rows. GetControlFavouriteForView
 * reads that JSON back and replaces the current Favourites action selection with the stored items.
 * Execute reads the user's FavouriteActionSelection rows and sends each stored command through
 * ExecuteHelper to the device control service.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls
{
    /// <summary>
    /// This class-level permission covers every public method; Create and Update also check their
    /// own permission through PermissionChecker.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_DeviceStatuses)]
    public class WmsFavouriteControlAppService : DeviceControlBase, IWmsFavouriteControlAppService
    {
        /// <summary>
        /// One of two ItemId values accepted for the current user's FavouriteArea map row; the
        /// other is the numeric value of DeviceType.Favourites.
        /// </summary>
        private const int FavouriteAreaPanelItemId = 1002;

        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<DeviceConfig> _deviceConfigRepository;
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IRepository<RequestQueue> _requestQueueRepository;
        private readonly IDeviceControlAppService _deviceControlAppService;
        private readonly IListAppService _listAppService;
        /// <summary>
        /// The custom map repository also goes to the base constructor; the two service managers
        /// are stored in fields inherited from the base class.
        /// </summary>
        public WmsFavouriteControlAppService(
                IRepository<Device> deviceRepository,
                IRepository<DeviceConfig> deviceConfigRepository,
                IRepository<CustomMap> customMapRepository,
                IRepository<RequestQueue> requestQueueRepository,
                IServiceResourceManager serviceResourceManager,
                IServicePermissionManager servicePermissionManager,
                IDeviceControlAppService deviceControlAppService,
                IListAppService listAppService)
        :base(customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _customMapRepository = customMapRepository;
            _requestQueueRepository = requestQueueRepository;
            _servicePermissionManager = servicePermissionManager;
            _serviceResourceManager = serviceResourceManager;
            _deviceControlAppService = deviceControlAppService;
            _listAppService = listAppService;
        }
        /// <summary>
        /// An Id of null or not above zero goes to Create, and any positive Id goes to Update.
        /// Either way the returned value is input.Id.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditFavouriteDto input)
        {
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // Create writes the generated id back into input, so Value does not throw on that
            // path. After Update it is the id passed in, even when no favourite was changed.
            return input.Id.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_DeviceControls_Favourite_Delete)]
        private async Task Update(CreateOrEditFavouriteDto input)
        {
            // A failed check stops the method before any lookup or write. The region check that
            // follows runs before the device is loaded.
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_DeviceControls_Favourite_Delete);
            await CheckAllowedRegionPermission(input.RegionId);

            var favourite = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
            // A missing id, or a device whose type is not Favourites, makes Update return without
            // writing or raising an event.
            if (favourite != null && favourite.Type == DeviceType.Favourites)
            {
                favourite.Type = DeviceType.Favourites;
                favourite.Name = input.Name;
                favourite.RegionId = input.RegionId;

                await _deviceRepository.InsertOrUpdateAsync(favourite);

                // Update favourite avaiable list and selection to device_config
                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == favourite.Id);

                // A favourite may have no config row yet; in that case a new one is created for it
                // with the favourite's device id and tenant.
                if (deviceConfig == null)
                {
                    deviceConfig = new DeviceConfig();
                    deviceConfig.DeviceId = favourite.Id;
                    deviceConfig.TenantId = favourite.TenantId;
                }

                // The whole config is replaced, not merged. It comes from the input filters and
                // from the user's current action selection at the time of saving.
                deviceConfig.ConfigData = await ParseFavouriteDto(input);

                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);

                // AbpSession.UserId.Value throws if the session has no user.
                await RaiseDbActionEventAsync(favourite.Type, DbActionType.Modified, (int)AbpSession.UserId.Value, input.Name);
            }
        }

        /// <summary>
        /// Builds the config JSON. It first requires a FavouriteArea row for the current user, then
        /// copies every FavouriteActionSelection row with non-empty Text as an ActionItem. Each
        /// item's Id is the row's ItemId, and its command is the row's Text deserialized as a
        /// CommandAction.
        /// </summary>
        private async Task<string> ParseFavouriteDto(CreateOrEditFavouriteDto input)
        {
            FavouriteConfigDto favConfig = new FavouriteConfigDto()
            {
                DeviceTypeFilter = input.DeviceTypeFilter,
                ParentIdFilter = input.ParentIdFilter,
                RegionIdFilter = input.RegionIdFilter,
                SiteIdFilter = input.SiteIdFilter,
                StatusFilters = input.StatusFilters
            };

            // Update favourite config
            var userId = (int)GetCurrentUser().Id;
            var area = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MapType.FavouriteArea && x.PrimaryId == userId);
            // Throws InvalidParameter when the user has no FavouriteArea row, or when its ItemId
            // is neither 1002 nor the Favourites type value.
            if (area == null || (area.ItemId != FavouriteAreaPanelItemId && area.ItemId != (int)DeviceType.Favourites))
            {
                throw new UserFriendlyException((int)ErrorCode.InvalidParameter, L(nameof(ErrorCode.InvalidParameter)));
            }

            // user list action selection
            var actionItems = await _customMapRepository.GetAll().Where(x => x.MapType == MapType.FavouriteActionSelection && x.PrimaryId == userId).ToListAsync();
            // With no selection rows, ActionItems is never assigned, so the serialized config
            // keeps the DTO's default for it.
            if (actionItems.Any())
            {
                favConfig.ActionItems = new List<ActionItem>();

                foreach (var actionItem in actionItems)
                {
                    // Rows with empty Text are skipped. For example, three rows with one of them
                    // empty give two ActionItems. Text that is not valid CommandAction JSON throws
                    // here.
                    if (!string.IsNullOrEmpty(actionItem.Text))
                    {
                        // CustomMap.Text = CommandAction
                        CommandAction commandAction = JsonSerializer.Deserialize<CommandAction>(actionItem.Text);
                        favConfig.ActionItems.Add(new ActionItem
                        {
                            Id = actionItem.ItemId,
                            CommandAction = commandAction
                        });
                    }
                }
            }

            // Update device config
            return JsonSerializer.Serialize(favConfig);
        }

        [AbpAuthorize(AppPermissions.Pages_DeviceControls_Favourite_Create)]
        private async Task Create(CreateOrEditFavouriteDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_DeviceControls_Favourite_Create);
            await CheckAllowedRegionPermission(input.RegionId);

            var favourite = new Device();

            // Without a session tenant, TenantId keeps the new entity's default value.
            if (AbpSession.TenantId != null)
            {
                favourite.TenantId = AbpSession.TenantId;
            }

            favourite.Name = input.Name;
            favourite.Type = DeviceType.Favourites;
            favourite.RegionId = input.RegionId;

            // The device is inserted first because both the uid and the config row need its
            // generated id.
            var deviceId = await _deviceRepository.InsertAndGetIdAsync(favourite);
            input.Id = deviceId;

            // The uid is built from the new id with 0 as its middle argument, so it can only be
            // set after the insert.
            favourite.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Favourites, 0, deviceId);

            // Update favourite avaiable list and selection to device_config
            var deviceConfig = new DeviceConfig();
            deviceConfig.DeviceId = deviceId;
            deviceConfig.TenantId = favourite.TenantId;
            // ParseFavouriteDto may throw at this point, after the device row has already been
            // inserted.
            deviceConfig.ConfigData = await ParseFavouriteDto(input);

            await _deviceConfigRepository.InsertAsync(deviceConfig);

            await RaiseDbActionEventAsync(favourite.Type, DbActionType.Added, (int)AbpSession.UserId.Value, input.Name);
        }

        /// <summary>
        /// Returns null for an unknown id. The device type is not checked here.
        /// </summary>
        public async Task<FavouriteForViewDto> GetControlFavouriteForView(int id)
        {
            var favourite = await _deviceRepository.FirstOrDefaultAsync(id);
            if (favourite != null)
            {
                FavouriteForViewDto output = new FavouriteForViewDto();
                output.Id = favourite.Id;
                output.Name = favourite.Name;
                output.RegionId = favourite.RegionId;

                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == output.Id);
                // With an empty config or no stored ActionItems, the current selection is left as
                // it is.
                if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                {
                    var configData = JsonSerializer.Deserialize<FavouriteConfigDto>(deviceConfig.ConfigData);
                    if (configData != null && configData.ActionItems != null)
                    {
                        // clear action selection and update with save action items
                        await _listAppService.ClearSelection(DeviceType.Favourites);
                        await UpdateActionSelectionBase(new ActionSelectionDto
                        {
                            ActionItems = configData.ActionItems
                        });
                    }
                }

                return output;
            }

            return null;          
        }

        /// <summary>
        /// For each controller group, this raises an action event, builds DeviceCommandActions and
        /// sends them to the panel comms client. It returns true whenever it does not throw.
        /// </summary>
        private async Task<bool> ExecuteDeviceAction(IList<DeviceActionType> deviceActionTypes)
        {
            if (deviceActionTypes != null)
            {
                // This flag is declared outside both loops. Once a QueryAllStatus is seen, every
                // later controller group, including ones with other commands, is sent one action
                // per message.
                var updateAllDeviceStatus = false;
                foreach (var deviceActionType in deviceActionTypes)
                {
                    foreach (var controllerDevice in deviceActionType.ControllerDevices)
                    {
                        // raise db action for reporting service
                        if (controllerDevice.DeviceUids.Count == 1)
                        {
                            if (controllerDevice.DeviceUids[0] == null)
                            {
                                continue;   // for null device(unresolved device name), nothing to insert into db action
                            }

                            await RaiseActionEventAsync(deviceActionType.DeviceAction.ControlCommand, controllerDevice.DeviceUids[0]);
                        }
                        else
                        {
                            string multipleDevicesUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerDevice.ControllerId);
                            await RaiseActionEventAsync(deviceActionType.DeviceAction.ControlCommand, multipleDevicesUid, L(nameof(ErrorCode.MultipleDevices)));
                        }

                        // execute dervice action
                        var actionList = new List<DeviceCommandAction>();
                        // QueryMemoryCard turns the given uids into status-update actions.
                        // QueryAllStatus instead uses every device the repository holds for the
                        // controller.
                        if (deviceActionType.DeviceAction.ControlCommand == ControlCommand.QueryMemoryCard)
                        {
                            actionList.AddRange(ParseUpdateStatusDeviceActions(controllerDevice.DeviceUids));
                        }
                        else if (deviceActionType.DeviceAction.ControlCommand == ControlCommand.QueryAllStatus)
                        {
                            updateAllDeviceStatus = true;
                            var allDevices = await GetAllDevicesForThisContorller(controllerDevice.ControllerId, _deviceRepository);
                            actionList.AddRange(ParseUpdateStatusDeviceActions(allDevices));
                        }
                        else
                        {
                            foreach (var deviceUid in controllerDevice.DeviceUids)
                            {
                                DeviceCommandAction deviceAction = new DeviceCommandAction()
                                {
                                    DeviceUid = deviceUid,
                                    ControlCommand = deviceActionType.DeviceAction.ControlCommand,
                                    ExtraParameters = deviceActionType.DeviceAction.ExtraParameters
                                };

                                // Actions that fail the permission check are dropped silently. If
                                // none remain, nothing is sent for this group.
                                if (IsPermissionGranted(deviceAction))
                                {
                                    actionList.Add(deviceAction);
                                }
                            }
                        }

                        if (actionList.Count > 0)
                        {
                            if (controllerDevice.ControllerId > 0)
                            {
                                // In all-status mode each action travels in its own message.
                                // Otherwise the whole list is sent as one message.
                                if (updateAllDeviceStatus)
                                {
                                    // update controller online batch and get rid of device grouping
                                    foreach (var updateDeviceAction in actionList)
                                    {
                                        await PanelCommsServiceClient.DeviceActionRequestAsync(new DeviceActionMsg
                                        {
                                            ControllerId = controllerDevice.ControllerId,
                                            Actions = new List<DeviceCommandAction> { updateDeviceAction },
                                            TimeStamped = DateTime.UtcNow.Ticks
                                        });
                                    }
                                }
                                else
                                {
                                    await PanelCommsServiceClient.DeviceActionRequestAsync(new DeviceActionMsg
                                    {
                                        ControllerId = controllerDevice.ControllerId,
                                        Actions = actionList,
                                        TimeStamped = DateTime.UtcNow.Ticks
                                    });
                                }
                            }
                            else
                            {
                                // Thrown only when there is something to send and the controller
                                // id is not positive.
                                throw new UserFriendlyException((int)ErrorCode.InvalidParameter, L(nameof(ErrorCode.ControllerIdNotSpecified)));
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs one stored command against one device. QueryAllStatus expands to status actions for
        /// every device on the device's controller. ClearCommandQueue clears the queue directly and
        /// sends nothing. Any other command becomes a single action, kept only if permission is
        /// granted.
        /// </summary>
        private async Task ExecuteHelper(long userId, int deviceId, string command)
        {
            try
            {
                var device = await _deviceRepository.FirstOrDefaultAsync(deviceId);
                var commandAction = JsonSerializer.Deserialize<CommandAction>(command);

                var actionList = new List<DeviceCommandAction>();
                if (commandAction.ControlCommand == ControlCommand.QueryAllStatus)
                {
                    // The controller id is taken from the device uid. An unknown deviceId gives a
                    // null device, and the NullReferenceException is wrapped by the catch below.
                    var allDevices = await GetAllDevicesForThisContorller(device.DeviceUid.GetControllerId(), _deviceRepository);
                    actionList.AddRange(ParseUpdateStatusDeviceActions(allDevices));
                }
                else if (commandAction.ControlCommand == ControlCommand.ClearCommandQueue)
                {
                    // The action list stays empty on this path, so the loop below sends nothing.
                    await ClearCommandQueueAsync(device.DeviceUid);
                }
                else
                {
                    DeviceCommandAction deviceAction = new DeviceCommandAction()
                    {
                        DeviceUid = device.DeviceUid,
                        ControlCommand = commandAction.ControlCommand,
                        ExtraParameters = commandAction.ExtraParameters
                    };

                    if (IsPermissionGranted(deviceAction))
                    {
                        actionList.Add(deviceAction);
                    }
                }

                // Each action is stamped with the caller, the session tenant and localized command
                // text before it is sent.
                foreach (var deviceAction in actionList)
                {
                    deviceAction.UserId = userId;
                    deviceAction.TenantId = AbpSession.TenantId;
                    // The localization key is "C" followed by the command's declared name.
                    deviceAction.CommandText = L($"C{deviceAction.ControlCommand.DeclaredName()}");

                    // Send command, and skip permission and extra parameters check
                    await _deviceControlAppService.CommonDeviceControl(deviceAction);
                }
            }
            catch(Exception e)
            {
                // Every failure, including deserialization and send errors, is rethrown with code
                // 14. The message names the device id and the raw command text, and the exception
                // text is passed as an argument.
                throw new UserFriendlyException(14, L($"Failed to process device {deviceId} command '{command}'", e.ToString()));
            }
        }

        /// <summary>
        /// Applies the same FavouriteArea check as ParseFavouriteDto. It then runs the user's
        /// selected commands one at a time, in the order the query returns them. The first failure
        /// stops the rest.
        /// </summary>
        public async Task Execute()
        {
            var userId = GetCurrentUser().Id;
            var favouriteArea = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MapType.FavouriteArea && x.PrimaryId == userId);
            if (favouriteArea == null || (favouriteArea.ItemId != FavouriteAreaPanelItemId && favouriteArea.ItemId != (int)DeviceType.Favourites))
            {
                throw new UserFriendlyException((int)ErrorCode.InvalidParameter, L(nameof(ErrorCode.InvalidParameter)));
            }

            // excute save action items of selected favourite
            var actionItems = await _customMapRepository.GetAll().Where(cmap => cmap.MapType == MapType.FavouriteActionSelection && cmap.PrimaryId == userId).ToListAsync();
            foreach (var command in actionItems)
            {
                if (!command.Text.IsNullOrEmpty())
                {
                    var device = await _deviceRepository.FirstOrDefaultAsync(command.ItemId);
                    // Text that is not valid CommandAction JSON throws here, before
                    // ExecuteHelper's catch, so that error is not wrapped with code 14.
                    CommandAction commandAction = JsonSerializer.Deserialize<CommandAction>(command.Text);
                    await ExecuteHelper(userId, command.ItemId, command.Text);
                }
            }
        }

        /// <summary>
        /// Opens its own context, which is disposed after the delete. The event is raised only
        /// after the delete has completed.
        /// </summary>
        private async Task ClearCommandQueueAsync(string deviceUid)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // ExecuteSqlInterpolatedAsync sends deviceUid as a SQL parameter, not as spliced
                // text. Every UmsRequestQueue row with that uid is removed.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRequestQueue where DeviceUid = {deviceUid}");
            }

            // report db action event
            await RaiseActionEventAsync(ControlCommand.ClearCommandQueue, deviceUid);
        }
    }
}
