/*
 * Decodes the next-service reply into a date and a 32-byte text, serialised as NextServiceData
 * JSON.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.NextService)]
    internal class RetrieveNextServiceConfig : RetrieveCommonSingleConfig
    {
        public RetrieveNextServiceConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.NextService;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var index = 2;
            int day = TcUtility.GetByte(packet, ref index, 0);
            int month = TcUtility.GetByte(packet, ref index, 0);
            int year = TcUtility.GetByte(packet, ref index, 0);

            var dt = new DateTime(1900, 1, 1);

            // An all-zero date gives 1 January 1900. A two-digit year of 90 or less counts from
            // 2000 and one above 90 from 1900, so 25 gives 2025 and 95 gives 1995. A day or month
            // outside the calendar makes the DateTime constructor throw.
            if ((day + month + year) > 0)
            {
                year += year <= 90 ? 2000 : 1900;
                dt = new DateTime(year, month, day);
            }

            var data = new NextServiceData()
            {
                Date = dt,
                Text = TcUtility.GetName(packet, index, 32),
            };

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }
    }
}
