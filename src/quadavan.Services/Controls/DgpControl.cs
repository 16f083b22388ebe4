/*
 * Sends relay on and off commands for a panel, buzzers and relay boards, choosing between two
 * packet layouts by whether the connection's model is a NAC model. SetParameterAsync fills
 * _commandProtocolMap for that model. ExecuteCommandAsync then picks a helper that frames a
 * length-prefixed packet whose body starts with GetCommandHeader. It hands the reply to
 * ParseResponseResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using DeviceType = quadavan.ServiceCore.Shared.DeviceType;

namespace quadavan.Services.Controls
{
    // Every listed device type accepts the same four relay commands, so one handler instance
    // exists per device and command pair.
    [Command(DeviceType.Panel, ControlCommand.PanelRb1On)]
    [Command(DeviceType.Panel, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.Panel, ControlCommand.PanelRb2On)]
    [Command(DeviceType.Panel, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.BuzzerA, ControlCommand.PanelRb1On)]
    [Command(DeviceType.BuzzerA, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.BuzzerA, ControlCommand.PanelRb2On)]
    [Command(DeviceType.BuzzerA, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.BuzzerB, ControlCommand.PanelRb1On)]
    [Command(DeviceType.BuzzerB, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.BuzzerB, ControlCommand.PanelRb2On)]
    [Command(DeviceType.BuzzerB, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.BuzzerC, ControlCommand.PanelRb1On)]
    [Command(DeviceType.BuzzerC, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.BuzzerC, ControlCommand.PanelRb2On)]
    [Command(DeviceType.BuzzerC, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.Rb01, ControlCommand.PanelRb1On)]
    [Command(DeviceType.Rb01, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.Rb01, ControlCommand.PanelRb2On)]
    [Command(DeviceType.Rb01, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.Rb02, ControlCommand.PanelRb1On)]
    [Command(DeviceType.Rb02, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.Rb02, ControlCommand.PanelRb2On)]
    [Command(DeviceType.Rb02, ControlCommand.PanelRb2Off)]
    [Command(DeviceType.Rb03, ControlCommand.PanelRb1On)]
    [Command(DeviceType.Rb03, ControlCommand.PanelRb1Off)]
    [Command(DeviceType.Rb03, ControlCommand.PanelRb2On)]
    [Command(DeviceType.Rb03, ControlCommand.PanelRb2Off)]
    internal class DgpControl : BaseControl
    {
        public DgpControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
        }

        public async override Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg)
        {
            await base.SetParameterAsync(commsConnection, msg);

            // The table is rebuilt on every call, and the factory hands out one shared instance
            // per key, so it reflects the model of the connection most recently passed in.
            _commandProtocolMap.Clear();

            if (TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
            {
                // On NAC models on and off of a relay share one byte, 0x06 for relay 1 and 0x04
                // for relay 2, and the state travels in NacCommandHelper's body instead.
                _commandProtocolMap.Add(ControlCommand.PanelRb1On, 0x06);
                _commandProtocolMap.Add(ControlCommand.PanelRb1Off, 0x06);
                _commandProtocolMap.Add(ControlCommand.PanelRb2On, 0x04);
                _commandProtocolMap.Add(ControlCommand.PanelRb2Off, 0x04);
            }
            else
            {
                // Otherwise relay 1 has distinct on and off bytes, while relay 2 shares 0x03 and
                // is told apart by the switch byte that DgpCommandHelper appends.
                _commandProtocolMap.Add(ControlCommand.PanelRb1On, 0x01);
                _commandProtocolMap.Add(ControlCommand.PanelRb1Off, 0x02);
                _commandProtocolMap.Add(ControlCommand.PanelRb2On, 0x03);
                _commandProtocolMap.Add(ControlCommand.PanelRb2Off, 0x03);
            }
        }

        protected override byte GetCommandHeader()
        {
            // Off is expressed as a switch value of 0, replacing any parameters given with the
            // message; DgpCommandHelper calls this before it reads _parameters, so its switch byte
            // becomes 0.
            if (_command == ControlCommand.PanelRb2Off)
            {
                _parameters = new List<ActionParameter> { new ActionParameter { ActionParameterType = ActionParameterType.Switch, Value = "0" } };
            }

            return base.GetCommandHeader();
        }

        private void AddDeviceNumber(List<byte> body, string deviceUid)
        {
            // The panel itself is addressed as 0x10; other devices use their number from the UID,
            // cast to one byte.
            if (UidHelper.GetDeviceType(deviceUid) == DeviceType.Panel)
            {
                body.Add(0x10);
            }
            else
            {
                body.Add((byte)UidHelper.GetDeviceNumber(deviceUid));
            }
        }

        // Layout is CommandRb, body length, header, device number, then the switch value if one
        // parses. Example: header h, device 3, switch 1 gives CommandRb, 3, h, 3, 1.
        async Task<ErrorCode> DgpCommandHelper(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> commandBody = new List<byte>
            {
                GetCommandHeader()
            };
            AddDeviceNumber(commandBody, deviceUid);

            int? conditioner = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Switch);
            if (conditioner.HasValue)
            {
                commandBody.Add((byte)conditioner.Value);
            }

            var body = new List<byte>();
            body.Add(Protocol.CommandRb);
            body.Add((byte)commandBody.Count);
            body.AddRange(commandBody);
            return ParseResponseResult(await commsConnection.SendPacketAsync(body.ToArray()));
        }

        // Uses CommandRbV2 and no device number; what follows the header depends on which relay
        // and state is requested.
        async Task<ErrorCode> NacCommandHelper(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> commandBody = new List<byte>
            {
                GetCommandHeader()
            };

            if (ControlCommand.PanelRb1On == _command || ControlCommand.PanelRb1Off == _command)
            {
                // Relay 1 body after the header is 0x10, 0x01 and then 1 for on or 0 for off.
                commandBody.Add(0x10);
                commandBody.Add(0x01);
                commandBody.Add((byte)(ControlCommand.PanelRb1On == _command ? 0x01 : 0x00));
            }
            else if (ControlCommand.PanelRb2On == _command)
            {
                // Without a parsable switch value the body holds only the header, so the length
                // byte is 1.
                int? time = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Switch);
                if (time.HasValue)
                {
                    // A value of 0xFF fills all four bytes with 0xFF instead of a computed time.
                    if (time.Value == 0xFF)
                    {
                        commandBody.Add(0xff);
                        commandBody.Add(0xff);
                        commandBody.Add(0xff);
                        commandBody.Add(0xff);
                    }
                    else
                    {
                        // The value is multiplied by 60 and sent low byte first, twice. Example: 5
                        // gives 300 = 0x012C, so 2C 01 2C 01; only the low 16 bits of the product
                        // are kept.
                        commandBody.Add((byte)(time.Value * 60));
                        commandBody.Add((byte)((time.Value * 60) >> 8));
                        commandBody.Add((byte)(time.Value * 60));
                        commandBody.Add((byte)((time.Value * 60) >> 8));
                    }
                }
            }
            else if (ControlCommand.PanelRb2Off == _command)
            {
                // Relay 2 off sends four zero bytes where on sends the time.
                commandBody.Add((byte)0);
                commandBody.Add((byte)0);
                commandBody.Add((byte)0);
                commandBody.Add((byte)0);
            }

            var body = new List<byte>();
            body.Add(Protocol.CommandRbV2);
            body.Add((byte)commandBody.Count);
            body.AddRange(commandBody);
            return ParseResponseResult(await commsConnection.SendPacketAsync(body.ToArray()));
        }

        public async override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            // The model is read again here, so the choice of layout follows the connection passed
            // to this call.
            if (TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
            {
                return await NacCommandHelper(commsConnection, deviceUid);
            }
            else
            {
                return await DgpCommandHelper(commsConnection, deviceUid);
            }
        }
    }
}
