/*
 * Decodes the alarm-control section of a NAC door record and puts it into the grouped door object
 * that the caller shares. It then serializes that whole object, so the JSON also carries sections
 * other handlers have already placed there. Fields are read in packet order from byte 4. Two
 * count-prefixed lists are among them, and their lengths shift every field that follows.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftAlarmControlConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorLiftAlarmControlConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = TecomProtocol.Header.NAC_DOOR_LIFT_CONFIG;
            _subHeader = TecomProtocol.SubHeader.NAC_DOOR_LIFT_CONFIG_ALARM_CONTROL;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var alarmControlData = new NacDoorAlarmControlData();
            int offset = 4;

            alarmControlData.InReadersAlarmControlMode = TcUtility.GetByte(packet, ref offset);
            alarmControlData.OutReadersAlarmControlMode = TcUtility.GetByte(packet, ref offset);
            alarmControlData.MultiBadgeTime = TcUtility.GetUInt16(packet, ref offset);

            alarmControlData.AuthorisedRAS = TcUtility.GetByte(packet, ref offset);
            alarmControlData.AlarmControlOption = TcUtility.GetByte(packet, ref offset);
            // A count byte is followed by that many level bytes; count 3 reads three bytes, and
            // count 0 leaves an empty list.
            var inAlarmMode = TcUtility.GetByte(packet, ref offset);
            var inAlarmModes = new List<byte>();
            for (int i = 0; i < inAlarmMode; i++)
            {
                inAlarmModes.Add(TcUtility.GetByte(packet, ref offset));
            }
            alarmControlData.InAlarmControlLevels = inAlarmModes;

            inAlarmMode = TcUtility.GetByte(packet, ref offset);
            // A new list is made so the in-reader list already assigned is not changed by the loop
            // below.
            inAlarmModes = new List<byte>();
            for (int i = 0; i < inAlarmMode; i++)
            {
                inAlarmModes.Add(TcUtility.GetByte(packet, ref offset));
            }
            alarmControlData.OutAlarmControlLevels = inAlarmModes;

            // The position of this byte depends on both counts: with counts 2 and 3 it is at byte
            // 17, and with counts 0 and 0 it is at byte 12.
            alarmControlData.AlarmControlOption2 = TcUtility.GetByte(packet, ref offset);

            CombinedDoorOptions.AlarmControlData = alarmControlData;
            return JsonSerializer.Serialize(CombinedDoorOptions);
        }

    }
}
