/*
 * Sends an initialize, fire, silent or normal command to one automation device and maps the
 * reply's response code to an ErrorCode through ParseResponseResult. The packet has two fixed
 * bytes, the device number, the command byte from the map, and then four more bytes. Those four
 * bytes are zero for every command except Normal. For Normal they carry a time level, a zero and a
 * point number, read from the parameters stored by an earlier SetParameterAsync call.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.Controls
{
    [Command(DeviceType.Automation, ControlCommand.Initialize)]
    [Command(DeviceType.Automation, ControlCommand.Normal)]
    [Command(DeviceType.Automation, ControlCommand.Fire)]
    [Command(DeviceType.Automation, ControlCommand.Silent)]
    internal class AutomationControl : BaseControl
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="controlCommand">The control command.</param>
        public AutomationControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>()
            {
                { ControlCommand.Initialize, 0},
                { ControlCommand.Fire, 1},
                { ControlCommand.Silent, 2},
                { ControlCommand.Normal, 3}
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
            protocol.Add(13);
            protocol.Add(6);
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            // The cast keeps only the low 8 bits of the device number.
            protocol.Add((byte)deviceNumber);
            protocol.Add(GetCommandHeader());

            if (_command == ControlCommand.Normal)
            {
                var time = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Time);
                // A null, zero or negative time sends the default level 128. Otherwise time is
                // scaled from 0–100 to 0–255, so 50 gives 12750 / 100 = 127.
                if (time > 0)
                {
                    protocol.Add((byte)(time * 255 / 100));
                }
                else
                {
                    protocol.Add(128);
                }

                protocol.Add(0);

                var point = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Point);
                // The point is sent low byte first: 300 gives 44 then 1. When no point is given,
                // the bytes 0 and 5 are sent instead.
                if (point != null)
                {
                    protocol.Add((byte)point);
                    protocol.Add((byte)(point >> 8));
                }
                else
                {
                    protocol.Add(0);
                    protocol.Add(5);
                }
            }
            else
            {
                protocol.Add(0);
                protocol.Add(0);
                protocol.Add(0);
                protocol.Add(0);
            }

            var response = await commsConnection.SendPacketAsync(protocol.ToArray());

            return ParseResponseResult(response);
        }
    }
}
