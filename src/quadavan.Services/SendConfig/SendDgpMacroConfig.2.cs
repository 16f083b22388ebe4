/*
 * Encodes a DGP macro as a SetDgpMacro packet and sends deletes for macros. The macro's fields are
 * packed after the device number, with output type and invert folded into the top two bits of the
 * type byte. Packets are wrapped in a unit shell header addressed to the parent DGP, except on two
 * panel models or when the parent is the local reader.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Output)]
    class SendDgpMacroConfig : SendBaseConfig
    {
        public SendDgpMacroConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var data = new List<byte>();
            var macro = JsonSerializer.Deserialize<PanelMacroData>(configData);

            var num = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)num);

            // A null MacroType packs as 0.
            byte mt = (byte)(macro.MacroType ?? 0);
            if (macro.OutputType != null && ((macro.OutputType ?? 0) > 0))
            {
                // Bit 6 marks a positive output type. A null or zero OutputType leaves it clear.
                mt |= (1 << 6);
            }

            if (macro.InvertOutput != null)
            {
                if (macro.InvertOutput.Value)
                {
                    // Bit 7 is set only for an explicit true; null and false leave it clear. For
                    // example, type 3 with a positive output type and invert gives 0x03|0x40|0x80
                    // = 0xC3.
                    mt |= 1 << 7;
                }
            }
            data.Add((byte)mt);
            data.Add(macro.MacroTime);
            TcUtility.AddUInt16(data, macro.OutputNo);
            data.Add(macro.MacroLogic);
            data.Add(macro.MacroInputType);
            TcUtility.AddUInt16(data, macro.Input1No);
            TcUtility.AddUInt16(data, macro.Input2No);
            TcUtility.AddUInt16(data, macro.Input3No);
            TcUtility.AddUInt16(data, macro.Input4No);

            // Create packet
            var packet = new List<byte>
            {
                (byte) GalbevexProtocol.Header.SetDgpMacro,
                (byte) data.Count
            };
            packet.AddRange(data);

            // The parent number in the UID selects which DGP's shell header wraps the packet.
            var dgpNum = UidHelper.GetParentNumber(_msg.DeviceUid);
            if (!((_nodeType == PanelModel.RA8IN8OUT) || (_nodeType == PanelModel.SP8INPUT8OUTPUT)))
            {
                AddUnitShellHeader(packet, dgpNum);
            }

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet.ToArray() });
        }

        /// <summary>
        /// Leaves the packet unwrapped when the parent number equals the local reader id.
        /// </summary>
        private void AddUnitShellHeader(List<byte> packet, int dgpNo)
        {
            if (dgpNo != (int)ReaderId.LocalReader)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, dgpNo);
            }
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            var errorCode = ErrorCode.Success;

            // The header comes from the type of the UID being deleted. A Default header sends
            // nothing and still returns Success.
            var header = GalbevexProtocol.GetConfigHeader(UidHelper.GetDeviceType(deviceUid));
            if (header != GalbevexProtocol.Header.Default)
            {
                List<byte> deleteConfigPacket = new()
                {
                    (byte)header
                };

                // The length byte is the record length rather than the count of bytes added here.
                var deviceRecLength = GetRecordLength();
                deleteConfigPacket.Add((byte)deviceRecLength);

                var deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
                deleteConfigPacket.Add((byte)deviceNumber);

                // The shell target is taken from the message's own UID, not from deviceUid.
                var parentNumber = UidHelper.GetParentNumber(_msg.DeviceUid);
                if (!((_nodeType == PanelModel.RA8IN8OUT) || (_nodeType == PanelModel.SP8INPUT8OUTPUT)))
                {
                    AddUnitShellHeader(deleteConfigPacket, parentNumber);
                }

                // The send result is not checked, so this method always returns Success.
                await SendPacketToController(deleteConfigPacket);
            }
            return errorCode;
        }
    }
}
