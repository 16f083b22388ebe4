/*
 * Handles the alarm group device type. It sets the text request header and builds the device
 * numbers to request from the message's UID range. Each reply packet is turned into an
 * AlarmGroupData object serialized as JSON.
 */
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using Abp.Domain.Entities;
using System.Text.Json;
using System.Text.Json.Serialization;
using quadavan.Entities;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.US3000ALARMGP)]
internal class RetrieveAlarmGroupConfig : RetrieveCommonConfig
{
    public RetrieveAlarmGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = TecomProtocol.Header.REQUEST_TEXT;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var alarmGroupData = new AlarmGroupData();
        // Reading starts at byte 3, so the first three packet bytes are not part of the decoded
        // fields.
        int offset = 3;

        alarmGroupData.TextWord = packet.GetUInt16(ref offset);    // Text word
        alarmGroupData.Area = packet.GetByte(ref offset);          // General security area
        alarmGroupData.AreaGroup = packet.GetByte(ref offset);     // Monitor area group
        alarmGroupData.AlarmGroupFlags = packet.GetByte(ref offset); // Alarm Group Config 1
        alarmGroupData.UserCategories = packet.GetByte(ref offset); // Users Categories
        var gpMon2 = packet.GetByte(ref offset); // Alarm group flags 2
        // The second flags byte fills bits 8-15 of AlarmGroupFlags; for example, flags 0x05 then
        // 0x02 give 0x0205.
        alarmGroupData.AlarmGroupFlags |= (uint)(gpMon2 << 8);
        // This GetUInt32 overload does not advance the offset, so it is moved past the four bytes
        // by hand before the next read.
        alarmGroupData.Menus = TcUtility.GetUInt32(packet, offset);
        offset += 4;

        alarmGroupData.TimezoneNo = TcUtility.GetByte(packet, ref offset);

        alarmGroupData.AlternateAlarmGroup = TcUtility.GetByte(packet, ref offset);
        // Increment alternate alarm group, so that valid values fall in range 1-16
        if (alarmGroupData.AlternateAlarmGroup != 0xFF)
        {
            // The value 0xFF passes through unchanged.
            alarmGroupData.AlternateAlarmGroup++;
        }

        return System.Text.Json.JsonSerializer.Serialize(alarmGroupData);
    }

    protected override void BuildRequestingList()
    {
        // The range is clamped to 11..255. A UID range of 5..300 yields 245 entries from 11 to
        // 255, and a start past the end adds nothing.
        int startPos = UidHelper.GetDeviceNumber(_msg.StartUid);
        if (startPos < 11)
        {
            startPos = 11;
        }
        int endPos = UidHelper.GetDeviceNumber(_msg.EndUid);
        if (endPos > 255)
        {
            endPos = 255;
        }

        for (int i = startPos; i <= endPos; i++)
        {
            _requestList.Add(i);
        }
    }
}
