/*
 * Builds and sends isolate or deisolate commands for SubRas devices, and is the base for SubDgp,
 * which overrides only GetActionDeviceType. The constructor maps isolate to the testing Start byte
 * and deisolate to Stop. ExecuteCommandAsync builds a four-byte body, puts a marker and a length
 * in front of it, may add a unit shell header for the parent, sends the packet and parses the
 * reply.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;

namespace quadavan.Services.Controls
{
    [CommandAttribute(DeviceType.SubRas, ControlCommand.Isolate)]
    [CommandAttribute(DeviceType.SubRas, ControlCommand.Deisolate)]
    internal class SubRasControl : BaseControl
    {
        public SubRasControl(ControlCommand controlCommand)
        {
            _command = controlCommand;

            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.Isolate, (byte)DeviceTestingType.Start);
            _commandProtocolMap.Add(ControlCommand.Deisolate, (byte)DeviceTestingType.Stop);
        }

        protected virtual byte GetActionDeviceType()
        {
            return (byte)DeviceActionType.DC;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> responseBytes = new List<byte>();
            responseBytes.Add((byte)GALBEVEX_CONFIG.SYSCONT);
            responseBytes.Add((byte)UidHelper.GetDeviceNumber(deviceUid));
            responseBytes.Add(GetActionDeviceType());
            responseBytes.Add(GetCommandHeader());

            List<byte> comBytes = new List<byte>();
            comBytes.Add(0xA1);
            // The length counts only the body bytes, so it is 4 here, and the 0xA1 marker and the
            // length byte are not counted.
            comBytes.Add((byte)responseBytes.Count);
            comBytes.AddRange(responseBytes);

            int parentDeviceNumber = UidHelper.GetParentNumber(deviceUid);
            // A parent number of 16 sends the packet without a unit shell header, and any other
            // parent number gets one added by GalbevexProtocol.
            if (parentDeviceNumber != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(comBytes, parentDeviceNumber);
            }

            var bytes = await commsConnection.SendPacketAsync(comBytes.ToArray());

            return BaseControl.ParseResponseResult(bytes);
        }
    }
}
