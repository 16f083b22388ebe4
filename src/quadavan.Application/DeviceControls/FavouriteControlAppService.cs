/*
 * Stores control favourites and runs lists of device actions. A favourite is saved as a Device row
 * whose Type is the input's store type, with its list of device actions serialized to JSON in a
 * DeviceConfig row linked by device id. CreateOrEdit picks Create or Update by id, and
 * GetControlFavouriteForView reads both rows back. ExecuteDeviceAction walks each action type and
 * each controller group. For each group it raises an action event, builds permission-filtered
 * command actions and sends them to the panel comms service.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.DeviceControls.Dtos;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization;

namespace quadavan.DeviceControls
{
    [AbpAuthorize(AppPermissions.Pages_DeviceStatuses)]
    public class FavouriteControlAppService : DeviceControlBase, IFavouriteControlAppService
    {
        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<DeviceConfig> _deviceConfigRepository;

        public FavouriteControlAppService(IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IServiceResourceManager serviceResourceManager
        ) : base(null)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _serviceResourceManager = serviceResourceManager;
        }

        /// <summary>
        /// An Id above zero means update, otherwise create; Create writes the new id back into
        /// input.Id, so both paths can return input.Id.Value, and an update whose id matches no row
        /// still returns that id.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditFavouriteOldDto input)
        {
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            return input.Id.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_DeviceControls_Favourite_Delete)]
        private async Task Update(CreateOrEditFavouriteOldDto input)
        {
            // The explicit check throws before any data is read if the user lacks the permission.
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_DeviceControls_Favourite_Delete);

            // If no device has this id, nothing is changed and no event is raised.
            var favourite = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);

            if (favourite != null)
            {
                favourite.Type = input.StoreType;
                favourite.Name = input.Name;
                favourite.SiteId = input.SiteId;

                await _deviceRepository.InsertOrUpdateAsync(favourite);
                var deviceConfigData = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == favourite.Id);

                // A missing config row is created here and takes the favourite's tenant, so the
                // two rows stay under the same tenant.
                if (deviceConfigData == null)
                {
                    deviceConfigData = new DeviceConfig();
                    deviceConfigData.DeviceId = favourite.Id;
                    deviceConfigData.TenantId = favourite.TenantId;
                }
                // The serialized list replaces the whole previous config rather than merging with
                // it.
                deviceConfigData.ConfigData = JsonSerializer.Serialize(input.DeviceActionStoreTypes);
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfigData);

                await RaiseDbActionEventAsync(input.StoreType, DbActionType.Modified, (int)AbpSession.UserId, input.Name);
            }

        }

        [AbpAuthorize(AppPermissions.Pages_DeviceControls_Favourite_Create)]
        private async Task Create(CreateOrEditFavouriteOldDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_DeviceControls_Favourite_Create);

            // The tenant is set only when the session has one; otherwise the entity keeps its
            // default.
            var favourite = new Device();
            if (AbpSession.TenantId != null)
            {
                favourite.TenantId = AbpSession.TenantId;
            }
            favourite.Type = input.StoreType;
            favourite.Name = input.Name;
            favourite.SiteId = input.SiteId;

            // The generated id is copied into input so CreateOrEdit can return it and the config
            // row can reference the new device.
            var newdeviceId = await _deviceRepository.InsertAndGetIdAsync(favourite);
            input.Id = newdeviceId;

            var deviceConfigData = new DeviceConfig();
            deviceConfigData.DeviceId = newdeviceId;
            deviceConfigData.TenantId = favourite.TenantId;

            deviceConfigData.ConfigData = JsonSerializer.Serialize(input.DeviceActionStoreTypes);
            await _deviceConfigRepository.InsertAsync(deviceConfigData);

            await RaiseDbActionEventAsync(input.StoreType, DbActionType.Added, (int)AbpSession.UserId, input.Name);
        }

        /// <summary>
        /// Returns null when the device is missing; DeviceActionTypes stays unset when there is no
        /// config row or its text is empty.
        /// </summary>
        public async Task<FavouriteForViewOldDto> GetControlFavouriteForView(int id)
        {
            var favData = await _deviceRepository.FirstOrDefaultAsync(id);

            if (favData != null)
            {
                var favourite = new FavouriteForViewOldDto();

                favourite.Id = favData.Id;
                favourite.SiteId = favData.SiteId;
                favourite.Name = favData.Name;
                var favConfigData = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == favourite.Id);
                if (favConfigData != null && !string.IsNullOrEmpty(favConfigData.ConfigData))
                {
                    // Reads back the same JSON that Create and Update write with JsonSerializer.
                    favourite.DeviceActionTypes = JsonSerializer.Deserialize<IList<DeviceActionStoreType>>(favConfigData.ConfigData);
                }

                return favourite;
            }

            return null;
        }

        /// <summary>
        /// Returns true whenever no exception is thrown; a null list also returns true without
        /// sending anything, and a throw partway leaves earlier groups already sent.
        /// </summary>
        public async Task<bool> ExecuteDeviceAction(IList<DeviceActionType> deviceActionTypes)
        {

            if (deviceActionTypes != null)
            {
                bool updateAllDeviceStatus = false;
                foreach (var deviceActionType in deviceActionTypes)
                {
                    //Parse control device instruction
                    foreach (var controllerDevice in deviceActionType.ControllerDevices)
                    {
                        // A one-UID group logs its event against that UID, and a null UID skips
                        // the whole group, including its panel request.
                        if (controllerDevice.DeviceUids.Count == 1)
                        {
                            if (controllerDevice.DeviceUids[0] == null)
                            {
                                continue;
                            }

                            await RaiseActionEventAsync(deviceActionType.DeviceAction.ControlCommand, controllerDevice.DeviceUids[0]);
                        }
                        else
                        {
                            //applies to case when you select multiple devices with different action
                            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Host, 0, controllerDevice.ControllerId);
                            // Groups with zero or several UIDs log one event against a Host UID
                            // built from the controller id, with the MultipleDevices text instead
                            // of a single device.
                            await RaiseActionEventAsync(deviceActionType.DeviceAction.ControlCommand, deviceUid, L("MultipleDevices"));
                        }

                        var actionList = new List<DeviceCommandAction>();

                        if (deviceActionType.DeviceAction.ControlCommand == ControlCommand.UpdateStatusGroup)
                        {
                            // The group's UIDs are parsed into status-update actions by the base
                            // helper, which drops those the user may not run.
                            actionList.AddRange(ParseUpdateStatusDeviceActions(controllerDevice.DeviceUids));
                        }
                        else if (deviceActionType.DeviceAction.ControlCommand == ControlCommand.IntruderAlarmUpdateAllDeviceStatus)
                        {
                            // The flag is never reset inside the loops, so once one group sets it,
                            // every later group is also sent one action per request.
                            updateAllDeviceStatus = true;
                            // This calls the private overload below, which applies neither the
                            // region filter nor the excluded Dgp UID of the base version.
                            var deviceUids = await GetAllDevicesForThisContorller(controllerDevice.ControllerId);
                            actionList.AddRange(ParseUpdateStatusDeviceActions(deviceUids));
                        }
                        else
                        {
                            foreach (var deviceUID in controllerDevice.DeviceUids)
                            {
                                // Every action built here refers to the same ExtraParameters list
                                // from the chosen device action.
                                var deviceCmdAction = new DeviceCommandAction
                                {
                                    DeviceUid = deviceUID,
                                    ControlCommand = deviceActionType.DeviceAction.ControlCommand,
                                    ExtraParameters = deviceActionType.DeviceAction.ExtraParameters
                                };

                                // Devices the user may not control are dropped without error.
                                if (IsPermissionGranted(deviceCmdAction))
                                {
                                    actionList.Add(deviceCmdAction);

                                }
                            }

                        }
                        // An empty action list sends nothing and skips the controller check, so no
                        // exception is thrown for that group.
                        if (actionList.Count > 0)
                        {
                            // A group with actions but no positive controller id throws, after its
                            // action event has already been raised.
                            if (controllerDevice.ControllerId > 0)
                            {
                                if (updateAllDeviceStatus)
                                {
                                    // Each action goes in its own request with its own timestamp;
                                    // e.g. three status actions give three panel requests.
                                    foreach (var action in actionList)
                                    {
                                        await PanelCommsServiceClient.DeviceActionRequestAsync(new DeviceActionMsg
                                        {
                                            ControllerId = controllerDevice.ControllerId,
                                            Actions = new List<DeviceCommandAction> { action },
                                            TimeStamped = DateTime.UtcNow.Ticks
                                        });
                                    }
                                }
                                else
                                {
                                    // Otherwise every action of the group travels in one batched
                                    // request.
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
                                throw new UserFriendlyException((int)ErrorCode.InvalidInformation, L("ControllerIdNotSpecified"));
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the controller and its direct children whose type value is below HostTargetKey,
        /// with no region filter.
        /// </summary>
        private Task<List<string>> GetAllDevicesForThisContorller(int controllerId)
        {
            return _deviceRepository.GetAll()
                .Where(dev => (int)dev.Type < (int)DeviceType.HostTargetKey
                            && (dev.Id == controllerId || dev.ParentId == controllerId))
                .Select(dev => dev.DeviceUid)
                .ToListAsync();
        }
    }
}
