using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Service that sends configuration for door and lift. Use when device type is DOOR_CONTROLLER or LIFT_CONTROLLER.
    /// </summary>
    class SendSubHeaderDeviceConfig : SendDoorEventFlagTriggerConfig
    {
        protected SubHeader _subHeader;

        protected Header _header;

        /// <summary>
        /// Init class with its dependency objects. The CommsConnection contains connection to controller and its buffer to store received packet.
        /// </summary>
        /// <param name="commsConnection">Containing connection to controller and its buffer to store received packet.</param>
        public SendSubHeaderDeviceConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.UNKNOWN_HEADER;
        }

        /// <summary>
        /// Encode the config data based on the model type.
        /// </summary>
        /// <param name="configData">Config data from UMS+ GUI.</param>
        /// <returns>List of payload/packets to be sent to controller.</returns>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            // A non-null repeat payload is sent as one DoorLift packet. A null payload falls back
            // to the base encoding.
            List<byte> dataPayload = GetRepeatConfigPayload(configData);

            if (dataPayload != null)
            {
                List<byte> packet = DoNacDoorLiftPacket(dataPayload, Header.DoorLift);
                return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet.ToArray() });
            }

            return base.EncodeConfigDataAsync(configData);
        }
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode error = ErrorCode.SUCCESS;

            // The delete payload is the sub-header, the door/lift index and 0x00, then the device
            // selector added below.
            List<byte> payload = [(byte)_subHeader, (byte)GetDoorLiftIndex()];
            payload.Add(0x00);

            int deviceNo = UidHelper.GetDeviceNumber(deviceUid);

            // Device number 0 adds a single 0x00, giving a four-byte payload. Any other number
            // adds 0x03 and the number, giving five bytes.
            if (deviceNo == 0)
            {
                payload.Add(0x00);
            }
            else
            {
                payload.Add(0x03);
                payload.Add((byte)deviceNo);
            }

            List<byte> packet = DoNacDoorLiftPacket(payload, Header.DoorLiftSubHeader);

            error = await SendPacketToController(packet);

            return error;
        }
        protected int GetDoorLiftIndex()
        {
            int doorNo = UidHelper.GetParentNumber(_msg.DeviceUid);

            // NAC models always use 16 as the primary DGP. Other models derive it from the door
            // number.
            int primaryDgp = TcUtility.IsNACModel(_nodeType) ? 16 : GetDgpNumberForNac(doorNo);

            return TcUtility.GetDoorIndexForNac(doorNo, primaryDgp);
        }

        /// <summary>
        /// Create packet for Door/Lift
        /// </summary>
        /// <param name="payload">Contain data packet to send to controller</param>
        /// <returns>Full packet which contain header, length and data.</returns>
        protected virtual List<byte> DoNacDoorLiftPacket(List<byte> payload, Header protocolHeader)
        {
            // The length byte holds payload.Count, so the payload must stay at or below 255 bytes.
            List<byte> doorPacket = [(byte)protocolHeader, (byte)payload.Count];
            doorPacket.AddRange(payload);

            // DC1600 and DC1600L take the packet as built. Every other model gets it wrapped in
            // the unit header of the DGP that owns the door.
            if (!(_nodeType == PanelModel.DC1600 || _nodeType == PanelModel.DC1600L))
            {
                DeviceType deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
                int doorNo;
                // For door controllers the device number is the door. For every other device type
                // the parent number is.
                if (deviceType == DeviceType.DOORCONTROLLER || deviceType == DeviceType.DOORCONTROLLER_V2)
                {
                    doorNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                }
                else
                {
                    doorNo = UidHelper.GetParentNumber(_msg.DeviceUid);
                }

                int dgpNo = GetDgpNumberForNac(doorNo);
                AddUnitShellHeader(doorPacket, dgpNo);
            }

            return doorPacket;
        }

        protected int GetDgpNumberForNac(int doorNo)
        {
            return NacHelper.GetDgpNumberForNac(doorNo, _msg.DeviceUid);
        }

        private static readonly object obj = new();
        protected override async Task<ErrorCode> SendRepeatConfigToController(List<byte> repeatPayload, int eachPacketSize)
        {
            // The inner block is the header, the size of each record, then the records. 0x7D and
            // the total length wrap it. For example, 3 records of 4 bytes give 14 inner bytes and
            // a 16-byte packet before any unit header.
            List<byte> totalPacket =[(byte)_header, (byte)eachPacketSize, ..repeatPayload];
            List<byte> packet = [0x7D, (byte)totalPacket.Count, ..totalPacket];
            if (!(_nodeType == PanelModel.DC1600 || _nodeType == PanelModel.DC1600L))
            {
                int doorNo = UidHelper.GetParentNumber(_msg.DeviceUid);
                int dgpNo = GetDgpNumberForNac(doorNo);
                AddUnitShellHeader(packet, dgpNo);
            }
            return await SendPacketToController(packet);
        }
    }
}
