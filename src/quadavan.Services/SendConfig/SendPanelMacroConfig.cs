/*
 * Encodes one panel macro as a single command packet. The payload is the device number from the
 * message UID, a flags byte, the macro time, the output number, the logic and input-type bytes,
 * and four input numbers. The 16-bit fields are added through TcUtility.AddUInt16. The payload is
 * wrapped with 0x4B and a length byte.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.PanelMacro)]
    internal class SendPanelMacroConfig : SendBaseConfig
    {
        public SendPanelMacroConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> pkt = new List<byte>();

            // PanelCode command
            PanelMacroData macroData = JsonSerializer.Deserialize<PanelMacroData>(configData);
            int devNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            pkt.Add((byte)devNo);
            // The flags byte starts from MacroType, or 0 when it is null. Bit 6 is set when
            // OutputType is positive and bit 7 when InvertOutput is true. For example, MacroType
            // 3, OutputType 2 and InvertOutput true give 0x03 | 0x40 | 0x80 = 0xC3.
            byte outType = macroData.MacroType ?? 0;

            if (macroData.OutputType is not null)
            {
                if (macroData.OutputType > 0) outType |= 0x40;
            }

            if (macroData.InvertOutput != null)
            {
                if ((bool)macroData.InvertOutput)
                {
                    outType |= 0x80;
                }
            }

            pkt.Add(outType);
            pkt.Add(macroData.MacroTime);
            TcUtility.AddUInt16(pkt, macroData.OutputNo);
            pkt.Add(macroData.MacroLogic);
            pkt.Add(macroData.MacroInputType);
            TcUtility.AddUInt16(pkt, macroData.Input1No);
            TcUtility.AddUInt16(pkt, macroData.Input2No);
            TcUtility.AddUInt16(pkt, macroData.Input3No);
            TcUtility.AddUInt16(pkt, macroData.Input4No);


            List<byte> finalPkt = new List<byte>();
            finalPkt.Add(0x4B);
            // The length counts only the payload, starting from the device number byte.
            finalPkt.Add((byte)pkt.Count);
            finalPkt.AddRange(pkt);

            // The result always holds exactly one packet.
            return Task.FromResult((IList<byte[]>)new List<byte[]>() { finalPkt.ToArray() });
        }
    }
}
