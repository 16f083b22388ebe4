/*
 * Resends every access-group type to the controller in a fixed order: input, alarm, output, then
 * reader groups. Each type is first cleared with a delete addressed to number 0, then sent in
 * full. On NAC models, output and reader groups are followed by an access-assignment send. All of
 * these go through the overridden `SendConfigAsync`, which drops types the node does not support
 * and alarm groups 1 to 3.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Services.RetrieveConfig.Config(DeviceType.AccessGroup)]
    class SendAllAccessGroupsConfig : SendBaseConfig
    {
        public SendAllAccessGroupsConfig(ICommsConnection commsConnection) : base(commsConnection) { }
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var groupTypes = new List<DeviceType>
            {
                DeviceType.InputGroup,
                DeviceType.AlarmGroup,
                DeviceType.OutputGroup,
                DeviceType.ReaderGroup
            };
            foreach (var deviceType in groupTypes)
            {
                // The delete uses device number 0 for the whole type. It still passes the filter
                // below because 0 lies outside the skipped 1–3 alarm-group range.
                await SendConfigAsync(UidHelper.BuildDeviceUid(deviceType, _controllerId, 0), ServiceCore.Messages.ConfigCommand.Delete);
                await SendConfigAsync(deviceType);
                if (TcUtility.IsNACModel(_nodeType) && (deviceType == DeviceType.OutputGroup || deviceType == DeviceType.ReaderGroup))
                {
                    //need extra commands
                    var subHeader = deviceType == DeviceType.OutputGroup ? SubHeader.Door_Output_Access : SubHeader.Door_Reader_Access;
                    // The sub-header value is carried as the device number of the assignment uid.
                    await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.AccessAssignment, _controllerId, (int)subHeader));
                }
            }
            // Results of the individual sends are not checked; the method reports `NoError`
            // regardless.
            return ErrorCode.NoError;
        }
        protected override Task<string> SendConfigAsync(string deviceUid, ServiceCore.Messages.ConfigCommand configCommand = ServiceCore.Messages.ConfigCommand.Send, int options = 0)
        {

            var number = UidHelper.GetDeviceNumber(deviceUid);
            var deviceType = UidHelper.GetDeviceType(deviceUid);

            // An empty string result marks a skipped send, returned without contacting the
            // controller.
            if (!TcUtility.IsSupportedConfig(_nodeType, deviceType))
            {
                return Task.FromResult(string.Empty);
            }

            // Alarm groups numbered 1, 2 and 3 are never sent through this class.
            if (UidHelper.GetDeviceType(deviceUid) == DeviceType.AlarmGroup && number >= 1 && number <= 3)
            {
                return Task.FromResult(string.Empty);
            }

            return base.SendConfigAsync(deviceUid, configCommand, options);
        }

    }
}
