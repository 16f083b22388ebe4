/*
 * Extends the DgpExData2Cos event with a date decoded from bytes 15 to 18 and a comms path from
 * byte 13. The order matters: AddOldTimeInfo replaces OtherInfo with the date text, and
 * AddCommsPathInfo then appends the path to it. Reversing the calls would lose the path.
 */
using System.Globalization;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.DgpEventDataAsPathInUse, EventCode.DgpEventDataAsPathInUse)]
internal class DgpData2AsPathCos : DgpExData2Cos
{
    public DgpData2AsPathCos(EventCode eventCode) : base(eventCode)
    {
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        base.ParseCosInfo(controllerId, cosPacket);
        AddOldTimeInfo(controllerId, cosPacket);
        AddCommsPathInfo(controllerId, cosPacket);
        return _eventCosInfo;
    }

    /// <summary>
    /// Path 0 adds nothing. Under a non-controller parent only " Comms path N" is appended.
    /// Otherwise the cached path name is used, except that paths 12 and 13 get fixed UltraSync
    /// names.
    /// </summary>
    private void AddCommsPathInfo(int controllerId, byte[] cosPacket)
    {
        var pathNumber = cosPacket.GetByte(13);
        if (pathNumber > 0)
        {
            if (_parentDgp != (int)DeviceTypeInfo.Controller)
            {
                _eventCosInfo.EventInfoData.OtherInfo += $" Comms path {pathNumber}";
                return;
            }
            var uid = UidHelper.BuildDeviceUid(DeviceType.CommsPath, controllerId, pathNumber);
            var pathName = CachedManager.Instance.GetDeviceInfo(uid).Name;

            //  11	9100	Primary Data	 TcpIpPath
            //  12	9110	Preferred Path	 UltraSyncPath
            //  13	9111	Alternate Path	 UltraSyncPath
            if (pathNumber == 12 || pathNumber == 13)
            {
                pathName = (pathNumber == 12) ? "UltraSync preferred path" : "UltraSync alternate path";
            }

            _eventCosInfo.EventInfoData.OtherInfo += $" {pathName}";
        }
    }

    private void AddOldTimeInfo(int controllerId, byte[] cosPacket)
    {
        // Takes the four bytes starting at offset 15 as a packed time value.
        var asOldTime = cosPacket.Skip(15).Take(4).ToArray();
        var dt = ConvertChTime(asOldTime);
        // Only the day, month and year are shown, in en-AU order; the decoded time of day is
        // dropped.
        var timeString = dt.ToString("dd/MM/yyyy", new CultureInfo("en-AU"));

        _eventCosInfo.EventInfoData.OtherInfo = timeString;
    }

    /// <summary>
    /// The four bytes are combined little-endian into one 32-bit value. Bits 0-4 hold the day, 5-8
    /// the month, 9-14 the years after 1990, 15-20 the seconds, 21-26 the minutes and 27-31 the
    /// hour. For example, low bits 00011 and then 0100 give day 3, month 4.
    /// </summary>
    private DateTime ConvertChTime(byte[] cosData)
    {
        int bytesAsInt = 0;
        if (cosData.Length >= 4)
        {
            bytesAsInt = cosData[0] + (cosData[1] << 8) + (cosData[2] << 16) + (cosData[3] << 24);
        }

        var sec = (bytesAsInt >> 15) & 0x3F;
        var min = (bytesAsInt >> 21) & 0x3F;
        // Byte 3 can set the sign bit, but the 0x1F mask removes the bits filled by the arithmetic
        // shift, so the hour stays in 0 to 31.
        var hour = (bytesAsInt >> 27) & 0x1F;
        var day = bytesAsInt & 0x1F;
        var month = (bytesAsInt >> 5) & 0x0F;
        var year = ((bytesAsInt >> 9) & 0x3F) + 1990;
        var dt = new DateTime(year, month, day, hour, min, sec);
        return dt;
    }
}
