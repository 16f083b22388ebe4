/*
 * Resends a panel's full configuration in a fixed order. It first creates the panel COS key and
 * deletes the alert-bit and alarm-time records. Then, for each listed device type, it sends a
 * delete-all followed by a per-type resend built from the database. The per-type resend creates
 * every non-deleted child device of the controller in address order and deletes any expected fixed
 * slot that the database lacks. Reference records, hardware device types, DGP macros and zones
 * follow, and the User record comes last, carrying the incoming request's device number as its
 * option.
 */
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using EventCode = quadavan.ServiceCommon.EventCode;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Panel)]
    partial class SendAllPanelConfig : SendSubHeaderDeviceConfig
    {
        public SendAllPanelConfig(ICommsConnection commsConnection):base(commsConnection)
        {
        }
        /// <summary>
        /// Does nothing unless TcUtility.IsSupportedConfig accepts this device type for the panel
        /// model. removeList holds fixed slots the panel is expected to have. Any slot found in the
        /// database is struck off and created instead, and whatever remains is deleted. Example:
        /// Zone on a non-SP7000 panel with only zone 2 in the database creates zone 2 and deletes
        /// zone 3.
        /// </summary>
        protected override async Task SendConfigAsync(DeviceType deviceType)
        {
            if (TcUtility.IsSupportedConfig(_nodeType, deviceType))
            {
                var removeList = new List<string>();
                if (deviceType == DeviceType.Zone && _nodeType != PanelModel.SP7000)
                {
                    removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, 2));
                    removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, 3));
                }
                else if (deviceType == DeviceType.AlertZone)
                {
                    // AlertZone always has slots 1 to 10 on every model, so each slot missing from
                    // the database is deleted.
                    for (var i = 1; i <= 10; i++)
                    {
                        removeList.Add(UidHelper.BuildDeviceUid(deviceType, _controllerId, i));
                    }
                }
                // For Io the type test also takes every device type whose enum value lies between
                // Ras and Dgp. Those devices are sent here with option 1 and can be sent again
                // with option 0 by the later per-type calls in ExecuteCommandAsync. Striking a uid
                // off removeList depends on the stored DeviceUid matching the string UidHelper
                // builds.
                var createOrUpdateList = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId &&
                (dev.Type == deviceType || (deviceType == DeviceType.Io && dev.Type >= DeviceType.Ras && dev.Type <= DeviceType.Dgp)) && !dev.IsDeleted).OrderBy(dev => dev.Address).Select(dev => dev.DeviceUid);

                var option = (byte)(deviceType == DeviceType.Io ? 1 : 0);
                foreach (var deviceUid in createOrUpdateList.ToList())
                {
                    removeList.Remove(deviceUid);                    
                    await SendConfigAsync(deviceUid, ConfigCommand.Create, option);                    
                }

                // Deletes go out only after all creates for the type, always with option 0.
                if (removeList.Count > 0)
                {
                    foreach (var deviceUid in removeList)
                    {
                        await SendConfigAsync(deviceUid, ConfigCommand.Delete, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the DGP DI macro record with sub-number 0 for each non-deleted DGP, ECP or RGP
        /// child that has a positive address. Devices with a null or zero address are skipped.
        /// </summary>
        private async Task SendDeleteDgpMacroConfigAsync(DeviceType deviceType)
        {
            var matchList = new List<DeviceType> { DeviceType.Dgp, DeviceType.Ecp, DeviceType.Rgp };
            var createOrUpdateList = _dbContext.Devices.Where(dev => dev.ParentId == _controllerId &&
            matchList.Contains(dev.Type) && !dev.IsDeleted && dev.Address > 0)
                .OrderBy(dev => dev.Address)
                .Select(dev => dev.Address);
            foreach (var address in createOrUpdateList.ToList())
            {
                var diNac = UidHelper.BuildDeviceUid(DeviceType.DgpDiMacro, _controllerId, address!.Value, 0);
                await SendConfigAsync(diNac, ConfigCommand.Delete, 0);
            }
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.PanelCosKey,_controllerId), ConfigCommand.Create);
            // The device number of the incoming request's uid is kept for the final User request.
            var option = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            var sendDeleteAllTypes = new List<DeviceType>();
            sendDeleteAllTypes.Add(DeviceType.Io);
            sendDeleteAllTypes.Add(DeviceType.IpReader);
            sendDeleteAllTypes.Add(DeviceType.Area);
            sendDeleteAllTypes.Add(DeviceType.AreaGroup);
            sendDeleteAllTypes.Add(DeviceType.SiteOutput);
            sendDeleteAllTypes.Add(DeviceType.Trigger);
            sendDeleteAllTypes.Add(DeviceType.WebUser);
            sendDeleteAllTypes.Add(DeviceType.DgpCmd);
            sendDeleteAllTypes.Add(DeviceType.DgpTzScript);
            sendDeleteAllTypes.Add(DeviceType.DgpCbr);
            sendDeleteAllTypes.Add(DeviceType.DgpSet);
            sendDeleteAllTypes.Add(DeviceType.DgpAlertScript);
            sendDeleteAllTypes.Add(DeviceType.DgpText);
            sendDeleteAllTypes.Add(DeviceType.FileContent);
            sendDeleteAllTypes.Add(DeviceType.Download);
            sendDeleteAllTypes.Add(DeviceType.PanelAccessGroup);
            sendDeleteAllTypes.Add(DeviceType.Holiday);
            sendDeleteAllTypes.Add(DeviceType.Schedule);

           
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.AreaAlertBits, _controllerId), ConfigCommand.Delete);
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.AlarmTime, _controllerId), ConfigCommand.Delete);
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OutputAlertBits, _controllerId), ConfigCommand.Delete);
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DoorAlertBits, _controllerId), ConfigCommand.Delete);

            // Each type gets its delete-all uid before its per-type resend, so the panel's old
            // records of that type are cleared before the database copies are created. Reversing
            // the two calls would clear what was just sent.
            foreach (var deviceType in sendDeleteAllTypes)
            {
                await SendConfigAsync(UidHelper.BuildDeviceUid(deviceType, _controllerId), ConfigCommand.Delete);   
                // send config with all options
                await SendConfigAsync(deviceType);
            }

            // These reference and timezone-set uids are sent without an explicit command, so they
            // use the overload's default.
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.AreaAlertReference, _controllerId));
            
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.AreaStateReference, _controllerId));     
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OutputStateReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DoorStateReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DoorAlertReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.OutputAlertReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DPIStateReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.ZoneStateReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.ZoneAlertReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.TriggerStateReference, _controllerId));
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DgpTzSet, _controllerId));

            // The controller's own record is keyed with parent 0 and the controller id as its
            // number. The Download create is sent only when the cached model is SP7000; a missing
            // cache entry or a null model skips it.
            var dpiTzUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            var info = CachedManager.Instance.GetDbDeviceInfo(dpiTzUid);
            if (info?.Model != null && info.Model.Value == (byte)PanelModel.SP7000)
            {
                await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.Download, _controllerId), ConfigCommand.Create);
            }

            await SendConfigAsync(DeviceType.Ras);
            await SendConfigAsync(DeviceType.Reader);
            await SendConfigAsync(DeviceType.Ecp);
            await SendConfigAsync(DeviceType.Rgp);
            await SendConfigAsync(DeviceType.Dgp);
            await SendConfigAsync(DeviceType.AreaAlertBits);
            await SendConfigAsync(DeviceType.AlarmTime);
            await SendControllerDoorsLiftsConfigAsync();
            // The macro deletes must come before the DgpDiMacro resend, or they would remove the
            // records just created.
            await SendDeleteDgpMacroConfigAsync(DeviceType.DgpDiMacro);
            await SendConfigAsync(DeviceType.DgpDiMacro);
            await SendConfigAsync(DeviceType.Zone);
            await SendConfigAsync(DeviceType.AlertZone);
            // SendAllUsersConfig, marked for DeviceType.User, reads this device number as its
            // option; there, 0 or 2 also triggers a credentials resend.
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.User, _controllerId, option));
            return ErrorCode.Ok;
        }

        protected override void AddSendEventControllerInfo(EventCosInfo eventCosInfo)
        {
            // A device number of 1 on the request tags the event's controller info as an installer
            // configuration.
            if (UidHelper.GetDeviceNumber(_msg.DeviceUid) == 1)
            {
                eventCosInfo.EventInfoData.ControllerInfo = "InstallerConfig";
            }
        }
    }
}
