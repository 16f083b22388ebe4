/*
 * Reads the panel's battery-test settings as a single record and returns them as JSON. The
 * constructor picks the request header, and DecodePacket maps the reply.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.BatteryTest)]
    class RetrieveBatteryTestConfig : RetrieveCommonSingleConfig
    {
        public RetrieveBatteryTestConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.GetBatteryTestData;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Data starts after the first two bytes. Each GetByte call moves offset on, so the
            // four settings are read in the order listed.
            int offset = 2;
            return JsonSerializer.Serialize<BatteryTestData>(new BatteryTestData
            {
                TestFrequency = TcUtility.GetByte(packet, ref offset),
                StartHour = TcUtility.GetByte(packet, ref offset),
                StartMinute = TcUtility.GetByte(packet, ref offset),
                Time = TcUtility.GetByte(packet, ref offset)
            });
        }
    }
}
