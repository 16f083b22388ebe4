/*
 * Requests one controller's access configuration from the panel comms service range by range:
 * holidays and standard timezones first, then the scheduled action master table, levels,
 * access-and-master tables, access groups and, depending on an option encoded in the start UID,
 * users. Each range is sent only if the controller model supports that device type, and NAC models
 * get wider ranges. The retrieving-event hook is overridden to do nothing.
 */
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.RetrieveAllUsers)]
    class RetrieveAllUsersConfig : RetrieveCommonSingleConfig
    {
        public RetrieveAllUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Sends one ranged retrieve request through PanelCommsServiceClient only when the
        /// controller model supports deviceType; it returns NoError in every case, so callers'
        /// results never reflect the request's outcome.
        /// </summary>
        protected async Task<ErrorCode> RetrieveConfigAsync(DeviceType deviceType, int min, int max)
        {
            if(TcUtility.IsSupportedConfig(_controllerData.Model,deviceType))
            {
                await PanelCommsServiceClient.RetrieveConfigRequestAsync(
                    UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, min),
                    UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, max)
                    );
            }
            return ErrorCode.NoError;
        }
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Option 0 or 2 adds the user range; any other value stops after the access groups.
            var option = UidHelper.GetDeviceNumber(_msg.StartUid);

            await RetrieveTimezoneAndHolidayConfigAsync();

            await RetrieveConfigAsync(DeviceType.ScheduledActionMasterTable, 1, 255);
            await RetrieveConfigAsync(DeviceType.Level, 1, 255);

            // NAC models get wider ranges, e.g. access-and-master tables 1 to 10000 instead of 1
            // to 255.
            var andMax = TcUtility.IsNACModel(_controllerData.Model)? 10000 : 255;
            await RetrieveConfigAsync(DeviceType.AccessAndMasterTable, 1, andMax);

            var grpMax = TcUtility.IsNACModel(_controllerData.Model)? 1000 : 128;
            await RetrieveConfigAsync(DeviceType.AccessGrp, 1,grpMax);

            if(option==2 || option == 0)
            {
                var userMax = TcUtility.IsNACModel(_controllerData.Model)? 250000 : 65535;
                return await RetrieveConfigAsync(DeviceType.User, 1, userMax);
            }
            return ErrorCode.NoError;
        }

        protected async Task RetrieveTimezoneAndHolidayConfigAsync()
        {
            var holidayMax = TcUtility.IsNACModel(_controllerData.Model)? 2000 : 63;
            await RetrieveConfigAsync(DeviceType.Holiday, 1, holidayMax);

            var stdTmzMax = TcUtility.IsNACModel(_controllerData.Model)? 100 : 24;
            await RetrieveConfigAsync(DeviceType.StandardTimezone, 1, stdTmzMax);
        }


        /// <summary>
        /// Overridden to complete immediately without raising the retrieving event.
        /// </summary>
        protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.RetrievingAllData, string reason = null)
        {
            return Task.CompletedTask;
        }


    }
}
