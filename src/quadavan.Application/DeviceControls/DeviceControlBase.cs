/*
 * Sends control commands to devices and provides shared helpers for the device-control app
 * services. For an operator-macro Raise it raises an event through the event service. For any
 * other command it checks permission, wraps the command in an action message for the controller
 * taken from the device UID, records an action event and forwards the message to the panel comms
 * service. The helpers build status-group update actions, store per-user action selections as JSON
 * in the custom map repository, filter parsed status-update actions by permission, and list the
 * device UIDs under a controller within the user's region filter.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace quadavan.DeviceControls
{
    public abstract class DeviceControlBase : LordavoAppServiceBase
    {
        private readonly IRepository<quadavan.Entities.CustomMap> _customMapRepository;

        public DeviceControlBase(IRepository<quadavan.Entities.CustomMap> customMapRepository)
        {
            _customMapRepository = customMapRepository;
        }

        public virtual async Task<string> CommonDeviceControl(DeviceCommandAction input)
        {
            // Only a Raise aimed at an operator-macro UID takes this branch; every other command,
            // including a Raise on another device type, goes through the permission check and
            // panel request below.
            if (input.ControlCommand == ControlCommand.Raise && UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.OperatorMacro) // Is an event macro
            {
                var macroNumber = UidHelper.GetDeviceNumber(input.DeviceUid);
                // Macro numbers of zero or below are rejected with InvalidInformation rather than
                // sent to the event service.
                if (macroNumber > 0)
                {
                    // After the event is raised, control falls through to the final return, so
                    // this path yields string.Empty and makes no panel request.
                    await EventServiceClient.RaiseOperatorMacroEventAsync(GetCurrentUser().Id, macroNumber); 
                }
                else
                {
                    throw new UserFriendlyException((int)ErrorCode.InvalidInformation, L("InvalidEventMacroNumber"));
                }
            }
            else
            {
                if (!IsPermissionGranted(input))
                {
                    throw new UserFriendlyException((int)ErrorCode.PermissionDenied, L("UnauthorisedAction"));
                }

                // The message carries a batch, so the single action is wrapped in a one-item list;
                // the controller id is decoded from the same UID, and TimeStamped holds UTC ticks.
                var actionsList = new List<DeviceCommandAction> { input };
                var actionMsg = new DeviceActionMsg
                {
                    ControllerId = UidHelper.GetControllerId(input.DeviceUid),
                    Actions = actionsList,
                    TimeStamped = DateTime.UtcNow.Ticks
                };

                // The action event is raised before the panel request, so it is recorded even when
                // the request then throws.
                await RaiseActionEventAsync(input.ControlCommand, input.DeviceUid);

                // The string returned is whatever the panel comms service replies.
                return await PanelCommsServiceClient.DeviceActionRequestAsync(actionMsg);
            }

            return string.Empty;
        }


        /// <summary>
        /// When start equals end the action covers just the start UID; otherwise the end UID
        /// travels as a single EndNac extra parameter, e.g. start "A", end "B" gives DeviceUid "A"
        /// plus one EndNac parameter "B", while start "A", end "A" leaves ExtraParameters unset.
        /// </summary>
        protected DeviceCommandAction CreateUpdateStatusGroupAction(string start, string end)
        {
            var result = new DeviceCommandAction
            {
                DeviceUid = start,
                ControlCommand = ControlCommand.UpdateStatusGroup,
            };

            if (start != end)
            {
                result.ExtraParameters = new List<ActionParameter>();
                result.ExtraParameters.Add(new ActionParameter() { ActionParameterType = ActionParameterType.EndNac, Value = end });
            }

            return result;
        }

        /// <summary>
        /// A row with ItemId 0 for the user switches the rule: without it, items whose command is
        /// non-zero are stored and zero-command items are deleted; with it, zero-command items are
        /// stored and non-zero items are deleted.
        /// </summary>
        protected async Task UpdateActionSelectionBase(ActionSelectionDto input)
        {
            int currentUserId = (int)GetCurrentUser().Id;
            var deleteList = new List<int>();
            var selAll = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.ActionSelection && x.PrimaryId == currentUserId && x.ItemId == 0);
            foreach (var item in input.ActionItems)
            {
                if (selAll == null && item.CommandAction.ControlCommand != 0 ||
                    selAll != null && item.CommandAction.ControlCommand == 0)
                {
                    // The existing row for the user and item is reused, so repeated saves keep one
                    // row per user and item instead of adding duplicates.
                    var map = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.ActionSelection && x.PrimaryId == currentUserId && x.ItemId == item.Id);
                    if (map == null)
                    {
                        map = new CustomMap
                        {
                            MapType = MappingType.ActionSelection,
                            PrimaryId = currentUserId,
                            ItemId = item.Id

                        };
                    }

                    // The whole command action is stored as JSON in Text, replacing any earlier
                    // value.
                    map.Text = JsonSerializer.Serialize(item.CommandAction);
                    await _customMapRepository.InsertOrUpdateAsync(map);
                }
                else
                {
                    deleteList.Add(item.Id);
                }
            }

            if (deleteList.Count > 0)
            {
                // Deletes run once after the loop; ids in the list that have no row simply match
                // nothing.
                await _customMapRepository.DeleteAsync(x => x.MapType == MappingType.ActionSelection && x.PrimaryId == currentUserId && deleteList.Contains(x.ItemId));
            }
        }

        /// <summary>
        /// TcUtility turns the UIDs into status-update actions, and only those the current user is
        /// permitted to run are kept.
        /// </summary>
        protected IList<DeviceCommandAction> ParseUpdateStatusDeviceActions(IList<string> deviceUids)
        {
            return TcUtility.ParseUpdateStatusDeviceActions(deviceUids).Select(x => { return x; }).Where(x => IsPermissionGranted(x)).ToList();
        }

        protected async Task<List<string>> GetAllDevicesForThisContorller(int controllerId, IRepository<Device> deviceRepository)
        {
            // A null region filter means no region restriction; otherwise only devices in the
            // listed regions, or with no region, are returned.
            var regionIds = await GetRegionIdsFilterAsync();
            var fitleredRegionIds = regionIds;

            // The Dgp UID built with device number 16 on this controller is left out of the
            // result.
            var excludeNacDGPUid = UidHelper.BuildDeviceUid(DeviceType.Dgp, controllerId, 16);

            return await deviceRepository.GetAll()
                .Where(dev => (int)dev.Type < (int)DeviceType.HostTargetKey
                            && dev.Type != DeviceType.Ios3Host
                            && dev.DeviceUid != excludeNacDGPUid
                            && (dev.Id == controllerId || dev.ParentId == controllerId)
                            && (fitleredRegionIds == null || dev.RegionId == null || fitleredRegionIds.Contains((int)dev.RegionId)) //for RBAC, if no region defined, then use site 
                        )
                .Select(dev => dev.DeviceUid)
                .ToListAsync();
        }
    }
}
