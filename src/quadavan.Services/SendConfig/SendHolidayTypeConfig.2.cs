/*
 * Sends holiday type names through the name-only base class. It first rewrites the message UID so
 * its controller part is 0 while the device number stays the same. A delete sends an empty name.
 */
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.HolidayType)]
    internal class SendHolidayTypeConfig : SendNameOnlyConfig
    {
        public SendHolidayTypeConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        public override Task<ErrorCode> ExecuteCommandAsync()
        {
            _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.HolidayType, 0, UidHelper.GetDeviceNumber(_msg.DeviceUid));
            return base.ExecuteCommandAsync();
        }

        /// <summary>
        /// Blanks the name at _msg.DeviceUid, which ExecuteCommandAsync has rewritten, and not at
        /// the deviceUid argument.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            // Send empty name to delete holiday types
            return await SendEntityNameAsync(_msg.DeviceUid, string.Empty);
        }
    }
}
