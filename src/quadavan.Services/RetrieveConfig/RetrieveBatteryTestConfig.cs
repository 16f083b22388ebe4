/*
 * Decodes a single battery-test configuration reply into JSON. Starting at offset 2, four
 * consecutive bytes fill the test frequency, start hour, start minute and time of a
 * BatteryTestData object.
 */
using System;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.BatteryTest)]
    class RetrieveBatteryTestConfig : RetrieveCommonSingleConfig
    {
        public RetrieveBatteryTestConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveBatteryTest;
        }
        protected override string DecodePacket(byte[] packet)
        {
            // The same index is passed by ref to every GetByte call, so the order of the fields
            // here must match their byte order in the packet.
            var iValue = 2;
#pragma warning disable CS0618 // Type or member is obsolete
            return JsonSerializer.Serialize(new BatteryTestData()
            {
                TestFrequency = packet.GetByte(ref iValue),
                StartHour = packet.GetByte(ref iValue),
                StartMinute = packet.GetByte(ref iValue),
                Time = packet.GetByte(ref iValue)
            });
#pragma warning restore CS0618
        }
    }
}
