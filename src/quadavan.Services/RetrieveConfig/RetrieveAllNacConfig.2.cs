/*
 * Retrieves every NAC configuration section for one device number by running a fixed chain of
 * single-section retrieve handlers over the shared comms connection. The device number comes from
 * the incoming start UID and is combined with the controller id into each section's UID, either as
 * a single UID or as a start/end range. Each step runs only if the previous error code allows it,
 * and the last error code seen is returned. The license-status step is included only when the
 * request message asks for it.
 */
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.RetrieveAllNacConfig)]
    class RetrieveAllNacConfig : RetrieveCommonSingleConfig
    {
        public RetrieveAllNacConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }


        /// <summary>
        /// Passes the message's RetrieveLicense flag to the helper; _msg and _controllerData must
        /// already be populated, just as this class calls SetParameterAsync on each child handler
        /// before calling its ExecuteCommandAsync.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
            => await ExecuteCommandHelper(_msg.RetrieveLicense);

        private async Task<ErrorCode> ExecuteCommandHelper(bool QueryLicenseStatus)
        {
            // The device number is read once from the start UID and reused for every section, so
            // all sub-requests target the same device under this controller's id.
            var dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            // The variable is typed as RetrieveNacOptionsConfig and later reassigned to the
            // advanced, mode and license handlers, so those types must derive from it; the ranged
            // handlers below use their own variables.
            RetrieveNacOptionsConfig handler = new RetrieveNacOptionsConfig(_commsConnection);
            await handler.SetParameterAsync(new RetrieveDeviceMsg() { StartUid = UidHelper.BuildDeviceUid(DeviceType.NacOption, _controllerData.Id, dgpNo) });
            var e = await handler.ExecuteCommandAsync();

            // The early steps continue only on an exact NoError; once any of them fails, every
            // later exact-match step is skipped and the failing code is carried forward.
            if (e == ErrorCode.NoError)
            {
                handler = new RetrieveNacAdvancedConfig(_commsConnection);
                await handler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAdvanced, _controllerData.Id, dgpNo)
                });
                e = await handler.ExecuteCommandAsync();
            }

            if (e == ErrorCode.NoError)
            {
                handler = new RetrieveNacModeConfig(_commsConnection);
                await handler.SetParameterAsync(new RetrieveDeviceMsg() { StartUid = UidHelper.BuildDeviceUid(DeviceType.NacMode, _controllerData.Id, dgpNo) });
                e = await handler.ExecuteCommandAsync();
            }

            // When the license flag is false this block is skipped and e keeps the mode step's
            // result, so the chain still continues to the input mappings.
            if ((e == ErrorCode.NoError ) && QueryLicenseStatus)
            {
                handler = new RetrieveNacLicenseStatus(_commsConnection);
                await handler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacLicenseStatus, _controllerData.Id, dgpNo),
                });
                e = await handler.ExecuteCommandAsync();
            }

            if (e == ErrorCode.NoError)
            {
                var inputMappinghandler = new RetrieveNacInputMappingConfig(_commsConnection);
                // Ranged steps pass a start and an end UID built from the same device number plus
                // an index; here indices 1 to 32 ask for up to 32 input-mapping entries in one
                // request.
                await inputMappinghandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacInputMapping, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacInputMapping, _controllerData.Id, dgpNo, 32)
                });
                e = await inputMappinghandler.ExecuteCommandAsync();
            }

            // From here on, each step gates on ErrorCodeHelper.CheckErrorCodeAndContinue instead
            // of an exact NoError, so any code that helper accepts lets the remaining sections
            // still be requested, and each step overwrites e with its own result.
            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var outputMappinghandler = new RetrieveNacOutputMapping(_commsConnection);
                await outputMappinghandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacOutputMapping, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacOutputMapping, _controllerData.Id, dgpNo, 16)
                });
                e = await outputMappinghandler.ExecuteCommandAsync();
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var scheduledActionhandler = new RetrieveNacScheduledAction(_commsConnection);
                // Scheduled actions, alarm control levels and lift control levels use the range 1
                // to 100, while output mappings and regions use 1 to 16.
                await scheduledActionhandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacScheduledAction, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacScheduledAction, _controllerData.Id, dgpNo, 100)
                });
                e = await scheduledActionhandler.ExecuteCommandAsync();
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var assignedRashandler = new RetrieveNacAssignedRasConfig(_commsConnection);
                await assignedRashandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAssignedRas, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacAssignedRas, _controllerData.Id, dgpNo, 32)
                });
                e = await assignedRashandler.ExecuteCommandAsync();
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var assignedDgphandler = new RetrieveNacAssignedDgpConfig(_commsConnection);
                await assignedDgphandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAssignedRgp, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacAssignedRgp, _controllerData.Id, dgpNo, 32)
                });
                e = await assignedDgphandler.ExecuteCommandAsync();
            }


            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var regionhandler = new RetrieveNacRegionConfig(_commsConnection);
                await regionhandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacRegion, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacRegion, _controllerData.Id, dgpNo, 16)
                });
                e = await regionhandler.ExecuteCommandAsync();
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var alarmControlLevelhandler = new RetrieveNacAlarmControlLevelConfig(_commsConnection);
                await alarmControlLevelhandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacAlarmControlLevel, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacAlarmControlLevel, _controllerData.Id, dgpNo, 100)
                });
                e = await alarmControlLevelhandler.ExecuteCommandAsync();
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(e))
            {
                var liftControlLevelhandler = new RetrieveNacLiftControlLevelConfig(_commsConnection);
                await liftControlLevelhandler.SetParameterAsync(new RetrieveDeviceMsg()
                {
                    StartUid = UidHelper.BuildDeviceUid(DeviceType.NacLiftControlLevel, _controllerData.Id, dgpNo, 1),
                    EndUid = UidHelper.BuildDeviceUid(DeviceType.NacLiftControlLevel, _controllerData.Id, dgpNo, 100)
                });
                e = await liftControlLevelhandler.ExecuteCommandAsync();
            }
            // The returned code is whatever the last executed step wrote into e; if
            // CheckErrorCodeAndContinue rejects a code, that code passes through the remaining
            // checks unchanged and is returned.
            return e;
        }

    }
}
