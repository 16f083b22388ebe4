/*
 * Sends door, lift and unit commands as a control packet. ExecuteCommandAsync builds a body from
 * the mapped command byte, the device number and any per-command extra byte.
 * SendControlCommandAsync prefixes the control action and the body length, then sends the packet
 * and parses the reply. DoorReaderControl derives from this class and reuses
 * SendControlCommandAsync with its own body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Drivers;

namespace quadavan.Services.Controls
{
    [Command(DeviceType.Unit, ControlCommand.Unlock)]
    [Command(DeviceType.Lift, ControlCommand.Unlock)]
    [Command(DeviceType.Lift, ControlCommand.SuspendAccess)]
    [Command(DeviceType.Lift, ControlCommand.Lock)]
    [Command(DeviceType.Lift, ControlCommand.Open)]
    [Command(DeviceType.Lift, ControlCommand.Close)]
    [Command(DeviceType.Lift, ControlCommand.Secure)]
    [Command(DeviceType.NacDoor, ControlCommand.Unlock)]
    [Command(DeviceType.NacDoor, ControlCommand.SuspendAccess)]
    [Command(DeviceType.NacDoor, ControlCommand.Lock)]
    [Command(DeviceType.NacDoor, ControlCommand.Open)]
    [Command(DeviceType.NacDoor, ControlCommand.Close)]
    [Command(DeviceType.NacDoor, ControlCommand.Secure)]
    [Command(DeviceType.Door, ControlCommand.Unlock)]
    [Command(DeviceType.Door, ControlCommand.SuspendAccess)]
    [Command(DeviceType.Door, ControlCommand.Lock)]
    [Command(DeviceType.Door, ControlCommand.Open)]
    [Command(DeviceType.Door, ControlCommand.Close)]
    [Command(DeviceType.Door, ControlCommand.Secure)]
    [Command(DeviceType.Door, ControlCommand.Stop)]
    [Command(DeviceType.Door, ControlCommand.Free)]
    [Command(DeviceType.Door, ControlCommand.ForceLeft)]
    [Command(DeviceType.Door, ControlCommand.ForceRight)]
    class DoorControl:BaseControl
    {
        /// <summary>
        /// Every command named in the attributes above has an entry here. A command registered
        /// there without a matching entry would throw ArgumentException in GetCommandHeader at
        /// execution.
        /// </summary>
        public DoorControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.Open, 1);
            _commandProtocolMap.Add(ControlCommand.Lock, 2);
            _commandProtocolMap.Add(ControlCommand.SuspendAccess, 3);
            _commandProtocolMap.Add(ControlCommand.Unlock, 4);
            _commandProtocolMap.Add(ControlCommand.Secure, 5);
            _commandProtocolMap.Add(ControlCommand.Close, 6);
            _commandProtocolMap.Add(ControlCommand.Stop, 9);
            _commandProtocolMap.Add(ControlCommand.Free, 10);
            _commandProtocolMap.Add(ControlCommand.ForceRight, 7);
            _commandProtocolMap.Add(ControlCommand.ForceLeft, 8);
        }

        public override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection,
            string deviceUid)
        {
            List<byte> protocol = new List<byte>();
            protocol.Add( GetCommandHeader());
            protocol.Add((byte)UidHelper.GetDeviceNumber( deviceUid));
            
            // SuspendAccess adds a one-byte Timeout, which is 5 when the parameter is absent. Only
            // the low 8 bits are kept, so 300 sends 44.
            if (_command == ControlCommand.SuspendAccess)
            {
                int? time = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Timeout);
                if (time.HasValue)
                {
                    protocol.Add((byte)time.Value);
                }
                else
                {
                    protocol.Add(5);
                }
            }
            else if (_command == ControlCommand.ForceLeft || _command == ControlCommand.ForceRight)
            {
                protocol.Add(1);
            }
            
            // The send task is returned directly, so this override needs no async.
            return SendControlCommandAsync(commsConnection,protocol);

        }

        /// <summary>
        /// The length byte is body.Count. For example, Unlock on device 12 gives the body [4, 12]
        /// and sends [4, 2, 4, 12], while a three-byte SuspendAccess body gives a length of 3.
        /// </summary>
        protected async Task<ErrorCode> SendControlCommandAsync(ICommsConnection commsConnection,
                              IList<byte> body)
        {
            List<byte> protocol = new List<byte>();
            protocol.Add(4);// control
            protocol.Add((byte)body.Count); //length of command body
            protocol.AddRange(body);
            var result = await commsConnection.SendPacketAsync(protocol.ToArray());
            return ParseResponseResult(result);
        }
    }
}
