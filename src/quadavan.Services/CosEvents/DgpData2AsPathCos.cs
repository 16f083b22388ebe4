/*
 * Handles the datalink-path-used event. The ExData2 parse fills in device and area data, then
 * OtherInfo is set to a timestamp decoded from packet bytes 15 to 18, and the comms path is
 * appended. The timestamp step has to go first because it assigns OtherInfo, while the path step
 * appends to it.
 */
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.CosEvents;

[Event(CosType.DgpDatalinkCommunicationPathUsed, EventCode.DgpDatalinkCommunicationPathUsed)]
internal class DgpData2AsPathCos : DgpExData2Cos
{
    public DgpData2AsPathCos(EventCode eventCode) : base(eventCode)
    {
    }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        base.ParseCosInfoAsync(controllerId, cosPacket);

        AddOldTimeInfo(controllerId, cosPacket);
        AddCommsPathInfo(controllerId, cosPacket);

        return Task.FromResult(_eventCosInfo);
    }

    /// <summary>
    /// Path 0 adds nothing. Under a parent other than 16 only the number is shown, such as " Comms
    /// path 3". Under 16 the cached datalink module name is used, except for paths 12 and 13, which
    /// get fixed UltraSync names.
    /// </summary>
    private void AddCommsPathInfo(int controllerId, byte[] cosPacket)
    {
        int pathNumber = TcUtility.GetByte(cosPacket, 13);
        if (pathNumber > 0)
        {
            // if dgp is a MDx then we don't know the comms path, can just display the number
            if (_parentDgp != 16)
            {
                _eventCosInfo.EventInfoData.OtherInfo += $" Comms path {pathNumber}";
            }
            else
            {
                // lookup comms path name and add to other info
                string commsUid = UidHelper.BuildDeviceUid(DeviceType.DatalinkModule, controllerId, pathNumber);
                string? commsPathName = CachedManager.Instance.GetDeviceInfo(commsUid).Name;

                if (pathNumber == DgpCos.DiscoveryUltraSyncPreferedPath || pathNumber == DgpCos.DiscoveryUltraSyncAlternatePath) // Discovery Ultrasync path names not in database, put back in
                {
                    commsPathName = pathNumber == DgpCos.DiscoveryUltraSyncPreferedPath ? "UltraSync preferred path" : "UltraSync alternate path";
                }
                _eventCosInfo.EventInfoData.OtherInfo += $" {commsPathName}";
            }
        }
    }

    private void AddOldTimeInfo(int controllerId, byte[] cosPacket)
    {
        byte[] timeBytes = cosPacket.Skip(15).Take(4).ToArray();
        DateTime oldTime = ConvertChTime(timeBytes);
        // Formatted day first, then month and year, with a 24-hour clock.
        string timeInfo = oldTime.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-AU"));

        _eventCosInfo.EventInfoData.OtherInfo = $"{timeInfo}";
    }

    private DateTime ConvertChTime(byte[] cosData)
    {

        int convertedValue = 0;
        // A packet shorter than 19 bytes yields fewer than four bytes here, which leaves the
        // packed value at 0.
        if (cosData.Length >= 4)
        {
            convertedValue = cosData[0] + (cosData[1] << 8) + (cosData[2] << 16) + (cosData[3] << 24);
        }
        // Bit layout: day in bits 0-4, month in 5-8, years after 1990 in 9-14, second in 15-20,
        // minute in 21-26 and hour in 27-31.
        int second = (convertedValue >> 15) & 0x3F;
        int minute = (convertedValue >> 21) & 0x3F;
        int hour = (convertedValue >> 27) & 0x1F;
        int day = convertedValue & 0x1F;
        int month = (convertedValue >> 5) & 0x0F;
        int year = ((convertedValue >> 9) & 0x3F) + 1990;

        // DateTime throws ArgumentOutOfRangeException when a field is out of range, such as a zero
        // day or month, or an hour above 23.
        return new DateTime(year, month, day, hour, minute, second);
    }

}
