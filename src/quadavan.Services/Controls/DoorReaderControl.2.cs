/*
 * Sends left or right force commands for a door reader, picking the packet by the parent door's
 * type as cached in CachedManager. Readers under a NAC door or lift get a dedicated packet built
 * around a door index derived from the dgp number. That packet is wrapped in a unit shell header
 * when the model needs it. All other readers reuse DoorControl's control packet with the parent
 * and reader numbers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Drivers;

namespace quadavan.Services.Controls
{
    [Command(DeviceType.DoorReader, ControlCommand.ForceLeft)]
    [Command(DeviceType.DoorReader, ControlCommand.ForceRight)]
    class DoorReaderControl : DoorControl
    {
        public DoorReaderControl(ControlCommand controlCommand) : base(controlCommand)
        {
            // Replaces the map the base constructor built, so only ForceRight and ForceLeft are
            // accepted here.
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.ForceRight, 7);
            _commandProtocolMap.Add(ControlCommand.ForceLeft, 8);
        }

        public override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection,string deviceUid)
        {
            int parentNr = UidHelper.GetParentNumber(deviceUid);
            int uid = UidHelper.GetDeviceNumber(deviceUid);
            IConnectionInfo connectionInfo = commsConnection.GetConnectionInfo();
            DeviceType doorType = CachedManager.Instance.GetDoorLiftType(commsConnection.ControllerId, parentNr);

            if (doorType == DeviceType.NacDoor || doorType == DeviceType.NacLift)
            {
                int controllerId = commsConnection.ControllerId;
                int dgpNumber = NacHelper.GetDgpNumberForNac(parentNr, controllerId);
                int doorIndex = TcUtility.GetDoorIndexForNac(parentNr, dgpNumber);
                List<byte> protocol = new List<byte>();
                protocol.Add(161);
                protocol.Add(4);
                protocol.Add(7);
                protocol.Add((byte)doorIndex);
                protocol.Add((byte)uid);
                // ForceRight is sent as 1 and ForceLeft as 0 here, not as the mapped 7 and 8 used
                // on the other path.
                protocol.Add((byte)(_command == ControlCommand.ForceRight ? 1 : 0));
                // The unit shell header with the dgp number is added only when the connection's
                // model is not a NAC model.
                if (!TcUtility.IsNACModel(connectionInfo.Model))
                {
                    GalbevexProtocol.AddUnitShellHeader(protocol, dgpNumber);
                }
                return SendProtocolCommandAsync(commsConnection, protocol);
            }

            // For example, ForceLeft on reader 2 of door 3 gives the body [8, 3, 2] and sends [4,
            // 3, 8, 3, 2].
            return SendControlCommandAsync(commsConnection, new List<byte> { GetCommandHeader(), (byte)parentNr, (byte)uid });
        }
    }
}
