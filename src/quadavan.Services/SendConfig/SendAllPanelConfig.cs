/*
 * Pushes a controller's whole configuration to the panel as a fixed sequence of per-uid PUT and
 * DELETE requests. It first clears and resends each listed device type, then sends installer and
 * option settings, ARGO-only text settings, and controller-level types. Next come controllers with
 * their attached peripherals, macros, lifts and floors. It ends by queueing the user info send,
 * which carries the option number taken from the incoming device uid. The per-type helper compares
 * database devices against fixed slot lists, so slots with no device are sent as deletes.
 */
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.EntityFrameworkCore;
using System;
namespace quadavan.Services.SendConfig;

[Config(DeviceType.PANEL_AllConfig)]
internal class SendAllPanelConfig : SendSubHeaderDeviceConfig
{
    public SendAllPanelConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    /// <summary>
    /// Sends every non-deleted device of the given type under this controller as a PUT, in address
    /// order. Any fixed slot with no matching device is then sent as a DELETE. Unsupported types
    /// for this panel model send nothing.
    /// </summary>
    protected override async Task SendConfigAsync(DeviceType deviceType)
    {
        if (TcUtility.IsSupportedConfig(_nodeType, deviceType))
        {
            var removeList = new List<string>();

            // Lift cabin slots 2 and 3 are pre-listed only on non-ARGO panels. On ARGO, only
            // cabins that actually exist get sent.
            if (deviceType == DeviceType.LIFT_Cabin && _nodeType != PanelModel.ARGOPanel)
            {
                //we have two more lift cabin boards per panel
                removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, 2));
                removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, 3));
            }

            if (deviceType == DeviceType.FLOOR)
            {
                //we have ten floors per panel, so send empty config for each
                for (var i = 1; i <= 10; i++)
                {
                    // Example: if the database holds floors 2 and 5, those two get a PUT, and
                    // floors 1, 3, 4 and 6 to 10 stay in the list and get a DELETE.
                    removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, i));
                }
            }

            var query = _dbContext.Devices
                .Where(dev => dev.ParentId == _controllerId &&
                    (dev.Type == deviceType || (deviceType == DeviceType.OUTPUT && (
                    dev.Type >= DeviceType.OUTPUT_SYSTEM && dev.Type <= DeviceType.OUTPUT_DELAYED))) && !dev.IsDeleted)
                .OrderBy(dev => dev.Address)
                .Select(dev => dev.DeviceUid);

            // Only the OUTPUT pass sends option 1. Calls for OUTPUT_SYSTEM or OUTPUT_DELAYED send
            // 0.
            int options = (deviceType == DeviceType.OUTPUT) ? 1 : 0;
            foreach (var t in query.ToList())
            {
                // Removing the uid keeps an existing device from also being deleted below. This
                // only works if the uid string from the query equals the one built for the slot.
                removeList.Remove(t);
                await SendConfigAsync(t, ConfigCommand.PUT, options);
            }

            if (removeList.Count > 0)
            {
                //send empty config for remaining list
                foreach (var t in removeList)
                {
                    await SendConfigAsync(t, ConfigCommand.DELETE, 0);
                }
            }
        }
    }

    /// <summary>
    /// Sends controller-type devices first, then, for each controller, the peripherals whose
    /// address maps to that controller's address through GetDgpNumberForNac.
    /// </summary>
    private async Task SendControllerDoorsLiftsConfigAsync()
    {
        // The send order here must be kept (Controller -> CT_Callpoint -> aiphone -> rs422 -> relaycard -> shuncom -> spare -> ldai)
        List<DeviceType> supportTypes = [DeviceType.CT_Callpoint, DeviceType.NET_AIPHONE, DeviceType.AUX_RS422, DeviceType.REL_Card, DeviceType.AUX_SC, DeviceType.AUX, DeviceType.AUX_LDAI];
        List<DeviceType> supportControllers = [DeviceType.Controller, DeviceType.DGP, DeviceType.DGP2, DeviceType.DGP_IP, DeviceType.NAC];
        // One query loads both controllers and peripherals in address order. Both loops below read
        // from this list instead of querying again.
        List<Device> deviceInfoList = _dbContext.Devices
                      .Where(dev => dev.ParentId == _controllerId &&
                      (supportControllers.Contains(dev.Type) || supportTypes.Contains(dev.Type)) && !dev.IsDeleted)
                      .OrderBy(dev => dev.Address).ToList();

        //NAC has the same address with DGP, so should delect them
        if (_nodeType == PanelModel.Alpha || _nodeType == PanelModel.Alpha2)
            deviceInfoList = deviceInfoList.Where(dev => !(dev.Address == 16 && dev.Type == DeviceType.DGP)).ToList();

        foreach (var dgp in deviceInfoList.Where(x => supportControllers.Contains(x.Type)))
        {
            // Every controller is sent before any peripheral, so no peripheral goes out ahead of
            // its controller.
            await SendConfigAsync(dgp.DeviceUid);
        }

        foreach (var dgp in deviceInfoList.Where(x => supportControllers.Contains(x.Type)))
        {
            // Every device in the list already has ParentId equal to _controllerId, so the
            // ParentId test always passes. The grouping comes only from the address mapping.
            IEnumerable<Device> deviceInfoListFilter = deviceInfoList.Where(x => x.ParentId == dgp.ParentId &&
                supportTypes.Contains(x.Type) &&
                GetDgpNumberForNac(x.Address.Value) == dgp.Address);

            if (dgp.Type == DeviceType.NAC && (_nodeType == PanelModel.Alpha || _nodeType == PanelModel.Alpha2))
            {
                // On Alpha and Alpha2, peripherals of a NAC go in descending DeviceType value.
                // Everywhere else they go in ascending value. Sorting uses the enum's numeric
                // order, not the order of the supportTypes list.
                deviceInfoListFilter = deviceInfoListFilter.OrderByDescending(x => x.Type).ThenBy(x => x.Address);
            }
            else
            {
                deviceInfoListFilter = deviceInfoListFilter.OrderBy(x => x.Type).ThenBy(x => x.Address);
            }

            foreach (var doorDevice in deviceInfoListFilter)
            {
                await SendConfigAsync(doorDevice.DeviceUid);
            }
        }
    }

    /// <summary>
    /// Sends a DELETE of the given type for each NAC, DGP or DGP2 at a positive address, so that
    /// type's old entries on those controllers are cleared before it is resent.
    /// </summary>
    private async Task SendDeleteDgpMacroConfigAsync(DeviceType deviceType)
    {
        var supportTypes = new List<DeviceType>() { DeviceType.NAC, DeviceType.DGP, DeviceType.DGP2};

        IQueryable<int?> query = _dbContext.Devices
            .Where(dev => dev.ParentId == _controllerId && supportTypes.Contains(dev.Type) && !dev.IsDeleted && dev.Address > 0)
            .OrderBy(dev => dev.Address)
            .Select(dev => dev.Address);

        foreach (var address in query.ToList())
        {
            // This uses the four-argument uid form, with the controller address as the device
            // number and a trailing 0.
            var uid = UidHelper.BuildDeviceUid(deviceType, _controllerId, address.Value,0);
            await SendConfigAsync(uid, ConfigCommand.DELETE, 0);
        }
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        // delete network information before sending panel configuration
        var deviceUid = UidHelper.BuildDeviceUid(DeviceType.NETWORK_Info, _controllerId, 0);
        // A PUT for NETWORK_Info number 0 is the first request of the run.
        await SendConfigAsync(deviceUid, ConfigCommand.PUT, 0);

        // The incoming uid's device number is passed through to the user info send at the end, and
        // is checked again for the installer event tag.
        int option = UidHelper.GetDeviceNumber(_msg.DeviceUid);

        var sendDeleteAllTypes = new List<DeviceType>()
        {
            DeviceType.OUTPUT,
            DeviceType.INPUT,
            DeviceType.AREA,
            DeviceType.DOOR,
            DeviceType.READER,
            DeviceType.DOOR_ZONE,
            DeviceType.AUX_RS422,
            DeviceType.REL_Card,
            DeviceType.AUX_SC,
            DeviceType.AUX,
            DeviceType.AUX_LDAI,
            DeviceType.RS485_WiegandDevice,
            DeviceType.RS485_ACUDevice,
            DeviceType.RS485_CIUArinc, // Aero Doors
            DeviceType.MESSAGE_Text,
            DeviceType.NET_Device,
            DeviceType.PowerSupply,
            DeviceType.PowerSupplyGroup
        };

        // These four types are cleared but not resent per device in the loop. Antipassback and
        // SELF_Test are resent later by type.
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.Antipassback, _controllerId, 0), ConfigCommand.DELETE, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.SELF_Test, _controllerId, 0), ConfigCommand.DELETE, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.TIME_Schedule, _controllerId, 0), ConfigCommand.DELETE, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DAY_Schedule, _controllerId, 0), ConfigCommand.DELETE, 0);
        foreach (var deviceType in sendDeleteAllTypes)
        {
            // Each type gets a DELETE at number 0 and then a per-device pass. Types that are not
            // supported still get the DELETE, because the support check applies only to the
            // per-device pass.
            await SendConfigAsync(UidHelper.BuildDeviceUid(deviceType, _controllerId, 0), ConfigCommand.DELETE, 0);
            await SendConfigAsync(deviceType);
        }

        //Installer config should be sent before any other controller configs
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.INSTALLER_Config, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.MC_Config, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_DebounceTamper, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_CosCommands, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_ControllerTimer, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_TimeCorrection, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_DelayedOutputs, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_DelayedOutputActivationList, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_AccessDenied, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_AlarmInputsCameras, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OPTION_PreAlarmInputsCameras, _controllerId, 0), ConfigCommand.PUT, 0);

        // LCD is applicable only for ARGO panel.
        CachedInfo cachedInfo = CachedManager.Instance.GetDbDeviceInfo(UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId));
        // The model comes from a cache entry keyed by a Controller uid built with parent 0 and the
        // controller id as device number. A missing entry or missing model skips the two text
        // sends.
        if (cachedInfo != null && cachedInfo.Model.HasValue && cachedInfo.Model.Value == (int)PanelModel.ARGOPanel)
        {
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.MESSAGE_Text, _controllerId, 0), ConfigCommand.PUT, 0);
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DISPLAY_Text, _controllerId, 0), ConfigCommand.PUT, 0);
        }

        // These calls use exact type matching, because only OUTPUT pulls in the output range.
        await SendConfigAsync(DeviceType.OUTPUT_SYSTEM);
        await SendConfigAsync(DeviceType.DGP_IP);
        await SendConfigAsync(DeviceType.OUTPUT_DELAYED);
        await SendConfigAsync(DeviceType.NAC);
        await SendConfigAsync(DeviceType.DGP2);
        await SendConfigAsync(DeviceType.DGP);
        await SendConfigAsync(DeviceType.Antipassback);
        await SendConfigAsync(DeviceType.SELF_Test);

        await SendControllerDoorsLiftsConfigAsync();
        // Macro entries on each DGP-style controller are deleted just before the macro type pass
        // runs.
        await SendDeleteDgpMacroConfigAsync(DeviceType.MACRO_Function);
        await SendConfigAsync(DeviceType.MACRO_Function);
        await SendConfigAsync(DeviceType.LIFT_Cabin);
        await SendConfigAsync(DeviceType.FLOOR);
        // The user info PUT goes last, carrying the option number taken from the incoming uid.
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.USER_UserInfo, _controllerId, option), ConfigCommand.PUT, 0);

        // The run returns SUCCESSFUL regardless of the outcome of the individual sends.
        return ErrorCode.SUCCESSFUL;
    }
    protected override void AddSendEventControllerInfo(EventCosInfo eventCosInfo)
    {
        // A device number of 1 in the incoming uid tags the send event's controller info as
        // InstallerConfig.
        if (UidHelper.GetDeviceNumber(_msg.DeviceUid) == 1)
        {
            eventCosInfo.EventInfoData.ControllerInfo = "InstallerConfig";
        }
    }
}
