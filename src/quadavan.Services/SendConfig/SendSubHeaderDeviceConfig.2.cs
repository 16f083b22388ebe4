/*
 * Encodes and deletes sub-header door and lift configuration, wrapping payloads in
 * header-and-length frames. Frames sent to panels other than SP500 and NET5 also get a unit shell
 * header. EncodeConfigDataAsync and SendDeleteConfig both go through the virtual
 * DoNacDoorLiftPacket, which subclasses can override. Repeat configuration is framed separately by
 * SendRepeatConfigToController using _header. The door numbers come from _msg.DeviceUid and the
 * panel model from _nodeType.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;


namespace quadavan.Services.SendConfig
{
    class SendSubHeaderDeviceConfig : SendDoorEventFlagTriggerConfig
    {
        protected SubHeader _subHeader;
        /// <summary>
        /// Written as the first byte of each repeat-config block. Subclasses set it in their
        /// constructors.
        /// </summary>
        protected Header _header = Header.NONE;

        private static readonly object obj = new object();

        public SendSubHeaderDeviceConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// A non-null repeat payload is sent as one ADD_SUB_UNIT_SHELL_CONFIG frame. Otherwise the
        /// base encoding is used.
        /// </summary>
        protected override async Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var repeatPayload = GetRepeatConfigPayload(configData);
            if (repeatPayload != null)
            {
                var packetPayload = DoNacDoorLiftPacket(repeatPayload, Header.ADD_SUB_UNIT_SHELL_CONFIG);
                return new List<byte[]> { packetPayload.ToArray() };
            }

            return await base.EncodeConfigDataAsync(configData);
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            var ret = ErrorCode.Success;

            // The index is computed from the parent number of the current message's device, not
            // from deviceUid.
            var payload = GetDoorLiftIndex();
            var byteArray = new List<byte> { (byte)_subHeader, (byte)payload, (byte)Header.NONE };
            var doorNo = UidHelper.GetDeviceNumber(deviceUid);
            // Door number 0 ends the selector with a single NONE byte, giving a 4-byte payload.
            // Any other door adds a DEVICE header and the door number, giving 5 bytes.
            if (doorNo == 0)
            {
                byteArray.Add((byte)Header.NONE);
            }
            else
            {
                byteArray.Add((byte)Header.DEVICE); //device header
                byteArray.Add((byte)doorNo); //doorNo
            }

            var repeatPayload = DoNacDoorLiftPacket(byteArray, Header.ADD_SUB_REPEAT_CONFIG);
            ret = await SendPacketToController(repeatPayload);

            return ret;
        }

        protected int GetDoorLiftIndex()
        {
            int doorNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            // NAC models use a fixed 16 per unit. Other models ask NacHelper for the count for
            // this door.
            int eachUnitNoNac = TcUtility.IsNACModel(_nodeType) ? 16 : GetDgpNumberForNac(doorNo);
            return TcUtility.GetDoorIndexForNac(doorNo, eachUnitNoNac);
        }

        protected virtual List<byte> DoNacDoorLiftPacket(List<byte> payload, Header protocolHeader)
        {

            // Frame layout is [protocolHeader, payload length, payload...]. For example, a 5-byte
            // payload gives a 7-byte frame before any shell header.
            var repeatPayload = new List<byte> { (byte)protocolHeader, (byte)payload.Count };
            repeatPayload.AddRange(payload);
            
            if (_nodeType != PanelModel.SP500 && _nodeType != PanelModel.NET5)            
            {
                var devicetype = UidHelper.GetDeviceType(_msg.DeviceUid);
                // Readers and door access points are numbered themselves. Other devices take their
                // parent's number.
                int doorNo = (devicetype == DeviceType.READER || devicetype == DeviceType.DOOR_AP) ?
                    UidHelper.GetDeviceNumber(_msg.DeviceUid) : UidHelper.GetParentNumber(_msg.DeviceUid);
                int eachUnitNoNac = GetDgpNumberForNac(doorNo);
                GalbevexProtocol.AddUnitShellHeader(repeatPayload, eachUnitNoNac);            
            }

            return repeatPayload;
        }

        protected int GetDgpNumberForNac(int doorNo)
        {
            return NacHelper.GetDgpNumberForNac(doorNo, _msg.DeviceUid);
        }

        protected override async Task<ErrorCode> SendRepeatConfigToController(List<byte> repeatPayload, int eachPacketSize)
        {
            // Inner block [_header, eachPacketSize, data] is wrapped in [REPEAT_CONFIG, inner
            // length]. For example, 6 data bytes give an 8-byte inner block and a 10-byte frame
            // before the shell header.
            var payload = new List<byte> { (byte)_header, (byte)eachPacketSize };
            payload.AddRange(repeatPayload);
            var fullPayload = new List<byte> { (byte)Header.REPEAT_CONFIG, (byte)payload.Count };
            fullPayload.AddRange(payload);

            if (_nodeType != PanelModel.SP500 && _nodeType != PanelModel.NET5)
            {
                int doorNo = UidHelper.GetParentNumber(_msg.DeviceUid);
                int eachUnitNoNac = GetDgpNumberForNac(doorNo);
                GalbevexProtocol.AddUnitShellHeader(fullPayload, eachUnitNoNac);
            }

            return await SendPacketToController(fullPayload);
        }
    }
}
