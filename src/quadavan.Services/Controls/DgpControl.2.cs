/*
 * Sends lock, unlock and pulse commands to door, reader, input, output and auxiliary devices,
 * choosing between two packet layouts by the connection's model. SetParameterAsync fills the
 * command-to-header-byte table for that model before ExecuteCommandAsync builds a length-prefixed
 * packet and turns the reply into an ErrorCode. The factory keeps one instance per registered key,
 * so the table, _command and _parameters persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceDistribution;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// Six device types times four commands register 24 keys, and each key constructs this class
    /// with its own command.
    /// </summary>
    [Command(DeviceType.Door, ControlCommand.LockOn)]
    [Command(DeviceType.Door, ControlCommand.LockOff)]
    [Command(DeviceType.Door, ControlCommand.LockPulse)]
    [Command(DeviceType.Door, ControlCommand.UnlockPulse)]
    [Command(DeviceType.Reader, ControlCommand.LockOn)]
    [Command(DeviceType.Reader, ControlCommand.LockOff)]
    [Command(DeviceType.Reader, ControlCommand.LockPulse)]
    [Command(DeviceType.Reader, ControlCommand.UnlockPulse)]
    [Command(DeviceType.Input, ControlCommand.LockOn)]
    [Command(DeviceType.Input, ControlCommand.LockOff)]
    [Command(DeviceType.Input, ControlCommand.LockPulse)]
    [Command(DeviceType.Input, ControlCommand.UnlockPulse)]
    [Command(DeviceType.Output, ControlCommand.LockOn)]
    [Command(DeviceType.Output, ControlCommand.LockOff)]
    [Command(DeviceType.Output, ControlCommand.LockPulse)]
    [Command(DeviceType.Output, ControlCommand.UnlockPulse)]
    [Command(DeviceType.Aux, ControlCommand.LockOn)]
    [Command(DeviceType.Aux, ControlCommand.LockOff)]
    [Command(DeviceType.Aux, ControlCommand.LockPulse)]
    [Command(DeviceType.Aux, ControlCommand.UnlockPulse)]
    [Command(DeviceType.AuxRly, ControlCommand.LockOn)]
    [Command(DeviceType.AuxRly, ControlCommand.LockOff)]
    [Command(DeviceType.AuxRly, ControlCommand.LockPulse)]
    [Command(DeviceType.AuxRly, ControlCommand.UnlockPulse)]
    internal class DgpControl : BaseControl
    {
        public DgpControl(ControlCommand controlCommand) : base()
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
        }

        public override async Task SetParameterAsync(ICommsConnection commsConnection, DeviceCommandAction msg)
        {
            await base.SetParameterAsync(commsConnection, msg);
            // The table is cleared first because the instance is reused, and Dictionary.Add would
            // throw on keys left from an earlier call.
            _commandProtocolMap.Clear();
            // On NAC models LockOn and LockOff share one byte, and the two pulses share another.
            // The other family gives LockOn and LockOff distinct bytes.
            if (TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
            {
                _commandProtocolMap.Add(ControlCommand.LockOn, 0x06);
                _commandProtocolMap.Add(ControlCommand.LockOff, 0x06);
                _commandProtocolMap.Add(ControlCommand.LockPulse, 0x04);
                _commandProtocolMap.Add(ControlCommand.UnlockPulse, 0x04);
            }
            else
            {
                _commandProtocolMap.Add(ControlCommand.LockOn, 0x01);
                _commandProtocolMap.Add(ControlCommand.LockOff, 0x02);
                _commandProtocolMap.Add(ControlCommand.LockPulse, 0x03);
                _commandProtocolMap.Add(ControlCommand.UnlockPulse, 0x03);
            }
        }

        protected override byte GetCommandHeader()
        {
            // UnlockPulse discards any caller parameters and forces a First value of "0". Both
            // helpers call this before reading _parameters, and that order is what lets the forced
            // value take effect.
            if (_command == ControlCommand.UnlockPulse)
            {
                _parameters = new List<ActionParameter>();
                _parameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.First, Value = "0" });
            }
            return base.GetCommandHeader();
        }

        private void AddDeviceNumber(List<byte> body, string deviceUid)
        {
            if (UidHelper.GetDeviceType(deviceUid) == DeviceType.Door)
            {
                body.Add(0x10); // delegate to door 1 if the aux 
            }
            else
            {
                // The device number is cast to byte, so only its low eight bits are sent.
                body.Add((byte)UidHelper.GetDeviceNumber(deviceUid));
            }
        }

        private async Task<ErrorCode> DgpCommandHelper(ICommsConnection commsConnection, string deviceUid)
        {
            var body = new List<byte> { };
            body.Add(GetCommandHeader());
            AddDeviceNumber(body, deviceUid);

            // The duration byte is optional. Without a First parameter, the body is just the
            // header and the device byte.
            var duration = _parameters.ParseParameterNumber(ActionParameterType.First);
            if (duration != null)
            {
                body.Add((byte)duration.Value);
            }

            // The length byte counts only the body. For example, header h, device 3 and duration 5
            // give 07 03 h 03 05.
            var packet = new List<byte> { 0x07 };
            packet.Add((byte)body.Count);
            packet.AddRange(body);

            return ParseResponseResult(await commsConnection.SendPacketAsync(packet.ToArray()));
        }

        /// <summary>
        /// deviceUid is not used on this path, and the command is encoded in fixed fields after the
        /// header.
        /// </summary>
        private async Task<ErrorCode> NacCommandHelper(ICommsConnection commsConnection, string deviceUid)
        {
            var body = new List<byte> { };
            body.Add(GetCommandHeader());

            if (ControlCommand.LockOn == _command || ControlCommand.LockOff == _command)
            {
                body.Add(0x10); // delegate to door 1 if the aux 
                body.Add(0x01);
                // The last byte is the requested state: 1 for LockOn, 0 for LockOff.
                body.Add((byte)(ControlCommand.LockOn == _command ? 1 : 0));
            }
            else if (ControlCommand.LockPulse == _command)
            {
                // If no duration is given, a LockPulse body carries only the header.
                var duration = _parameters.ParseParameterNumber(ActionParameterType.First);
                if (duration != null)
                {
                    // Only for DGP requirement the maximum value has to be 255, and 255 means infinite
                    if (duration == byte.MaxValue)
                    { // infinite
                        body.Add(0xFF);
                        body.Add(0xFF);
                        body.Add(0xFF);
                        body.Add(0xFF);
                    }
                    else
                    {
                        // The duration times sixty is written low byte then high byte, twice. For
                        // example, 5 gives 300 = 0x012C, sent as 2C 01 2C 01. Above 1092 the
                        // product no longer fits in 16 bits, and its high part is dropped.
                        body.Add((byte)(duration.Value * 60));
                        body.Add((byte)(duration.Value * 60 >> 8));
                        body.Add((byte)(duration.Value * 60));
                        body.Add((byte)(duration.Value * 60 >> 8));
                    }
                }
            }
            else if (ControlCommand.UnlockPulse == _command)
            {
                // UnlockPulse sends four zero bytes in the positions a LockPulse duration would
                // occupy.
                body.Add(0x00);
                body.Add(0x00);
                body.Add(0x00);
                body.Add(0x00);
            }

            // This uses the same framing as the DGP path with a different lead byte: lead byte,
            // body length, then body.
            var packet = new List<byte> { 0xA1 };
            packet.Add((byte)body.Count);
            packet.AddRange(body);

            return ParseResponseResult(await commsConnection.SendPacketAsync(packet.ToArray()));
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            // This uses the same model test as SetParameterAsync, so the header table and packet
            // layout agree when both calls see the same connection.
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
