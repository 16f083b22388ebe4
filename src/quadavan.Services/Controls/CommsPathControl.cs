using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.Controls
{
    /// <summary>
    /// Supports Close only.
    /// </summary>
    [Command(DeviceType.CommsPath, ControlCommand.Close)]
    internal class CommsPathControl : BaseControl
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="controlCommand">The control command.</param>
        /// <param name="deviceUid">The device uid.</param>
        public CommsPathControl(ControlCommand controlCommand, string deviceUid)
        {
            _command = controlCommand;
            _uid = deviceUid;
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="controlCommand">The control command.</param>
        public CommsPathControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>()
            {
                { ControlCommand.Close, 14},
            };
        }

        /// <summary>
        /// Executes the device command asynchronous.
        /// </summary>
        /// <param name="commsConnection">The communications connection.</param>
        /// <param name="deviceUid">The device uid.</param>
        /// <returns></returns>
        public async override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> protocol = new List<byte>();
            // Five-byte packet: two fixed bytes, the header, the low byte of the device number,
            // then a fixed trailing 3.
            protocol.Add(7);
            protocol.Add(3);
            protocol.Add(GetCommandHeader());
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            protocol.Add((byte)deviceNumber);
            protocol.Add(3);

            var response = await commsConnection.SendPacketAsync(protocol.ToArray());

            return ParseResponseResult(response);
        }
    }
}
