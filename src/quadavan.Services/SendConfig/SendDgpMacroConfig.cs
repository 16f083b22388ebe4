using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DualGangProgrammerMacro)]
    internal class SendDgpMacroConfig : SendBaseConfig
    {
        public SendDgpMacroConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> packet = new List<byte>();
            PanelMacroData macroData = JsonSerializer.Deserialize<PanelMacroData>(configData);
            int dgpNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            packet.Add((byte)dgpNumber);                    // db 000h
            // Bit 6 marks an output type above zero and bit 7 an inverted output. For example,
            // macro type 3, output type 1 and invert true give 0xC3.
            byte status = macroData.MacroType ?? 0;               // db 001h. macro No and status
            if ((macroData.OutputType ?? 0) > 0)
            {
                status |= 0x40;
            }
            // A null invert value is treated as false.
            if (macroData.InvertOutput.HasValue)
            {
                if (macroData.InvertOutput.Value)
                {
                    status |= (1 << 7);
                }
            }
            packet.Add(status);
            packet.Add(macroData.MacroTime);                 // db 002h. Time bit 0
            packet.AddUInt16(macroData.OutputNo);            // db 003h. Action type index
            packet.Add(macroData.MacroLogic);                // db 005h. Logic
            // Input Type and input number
            packet.Add(macroData.MacroInputType);                   // db 006h
            packet.AddUInt16(macroData.Input1No);            // db 007h.
            packet.AddUInt16(macroData.Input2No);            // db 009h.
            packet.AddUInt16(macroData.Input3No);            // db 00Bh.
            packet.AddUInt16(macroData.Input4No);            // db 00Dh

            // Header, payload length, payload; with two bytes per UInt16 the payload is 15 bytes
            // (0x0F).
            List<byte> returnPacket = new List<byte>() { (byte)TecomProtocol.Header.DualGangProgrammerMacro, (byte)packet.Count };
            returnPacket.AddRange(packet);

            // add the 0A0h header for head end devices
            int dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            // DgpDn and DgpLodi panels take the macro packet without the unit shell header.
            if (_nodeType != PanelModel.DgpDn && _nodeType != PanelModel.DgpLodi)
            {
                AddUnitShellHeader(returnPacket, dgpNo);
            }

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { returnPacket.ToArray() });
        }

        private void AddUnitShellHeader(List<byte> packet, int dgpNo)
        {
            // Parent number 16 never gets the shell header.
            if (dgpNo != 16)
            {
                TecomProtocol.AddUnitShellHeader(packet, dgpNo);
            }
        }

        /// <summary>
        /// The delete packet is header, record length, unit number, and a shell header when the
        /// panel model needs one. The send result is returned, and Success when the header is
        /// Error and nothing is sent.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode eCode = ErrorCode.Success;
            TecomProtocol.Header header = TecomProtocol.GetConfigHeader(UidHelper.GetDeviceType(deviceUid));
            if (header != TecomProtocol.Header.Error)
            {
                List<byte> packet = new List<byte>();
                packet.Add((byte)header);
                int recordLen = GetRecordLength();
                packet.Add((byte)recordLen);
                int dgpNo = UidHelper.GetDeviceNumber(deviceUid);
                packet.Add((byte)dgpNo);

                // add the 0A0h header for head end devices
                int parentNo = UidHelper.GetParentNumber(_msg.DeviceUid);
                if (_nodeType != PanelModel.DgpDn && _nodeType != PanelModel.DgpLodi)
                {
                    AddUnitShellHeader(packet, parentNo);
                }
                eCode = await SendPacketToController(packet);
            }
            return eCode;
        }
    }
}
