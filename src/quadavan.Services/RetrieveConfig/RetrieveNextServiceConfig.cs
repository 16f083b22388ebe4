using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.NextService)]
internal class RetrieveNextServiceConfig : RetrieveCommonSingleConfig
{
    public RetrieveNextServiceConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.UNIT_NEXT_SERVICE_DATE;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NextServiceData nextServiceData = new NextServiceData();

        // The date fields start at offset 2.
        int i = 2;

        // 5   Service Date DDMMYY - Ascii, site message, only displayed through webpage
        int day = TcUtility.GetByte(packet, ref i);
        int month = TcUtility.GetByte(packet, ref i);
        int yr = TcUtility.GetByte(packet, ref i);
        var temp = new DateTime(1900, 1, 1);
        // An all-zero date keeps 1900-01-01 as the unset value. Years 0–90 map to 2000–2090 and
        // higher years to the 1900s, e.g. 95 becomes 1995. A day or month out of range makes the
        // DateTime constructor throw.
        if ((day + month + yr) > 0)
        {
            // if year value is greater than 90 year use 1900 as margin
            if (yr <= 90)
            {
                yr += 2000;
            }
            else
            {
                yr += 1900;
            }

            temp = new DateTime(yr, month, day);
        }

        nextServiceData.Date = temp;

        // 32  Service Message - Ascii, site message, only displayed through webpage
        nextServiceData.Text = TcUtility.GetName(packet, i, 32);

        return JsonSerializer.Serialize(nextServiceData, (JsonSerializerOptions?)null);
    }
}
