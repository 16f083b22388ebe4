/*
 * Decodes the door alarm-control reply (ACC_GRP_DATA, READ_DOOR_ALARM_CONTROL) and stores it on
 * the inherited CombinedDoorOptions, reusing the rest of the door options retrieval from its base
 * class.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftAlarmControlConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorLiftAlarmControlConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.ACC_GRP_DATA;
            _subHeader = SubHeader.READ_DOOR_ALARM_CONTROL;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var alarmControl = new NacDoorAlarmControlData();

            int index = 4;

            alarmControl.InReadersAlarmControlMode = TcUtility.GetByte(packet, ref index);
            alarmControl.OutReadersAlarmControlMode = TcUtility.GetByte(packet, ref index);
            alarmControl.MultiBadgeTime = TcUtility.GetUInt16(packet, ref index);
            alarmControl.AuthorisedRAS = TcUtility.GetByte(packet, ref index);
            alarmControl.AlarmControlOption = TcUtility.GetByte(packet, ref index);
            
            // Each area list is a count byte followed by that many level bytes. A count of 3
            // consumes 4 bytes; a count of 0 gives an empty list, and the next field is read
            // straight after it.
            byte noOfInAlarmAreas = TcUtility.GetByte(packet, ref index);
            List<byte> inAlarmControlLevels = new List<byte>();
            for (int x = 0; x < noOfInAlarmAreas; x++)
            {
                inAlarmControlLevels.Add(TcUtility.GetByte(packet, ref index));
            }

            alarmControl.InAlarmControlLevels = inAlarmControlLevels;

            // The same variable is reused for the out-reader count. AlarmControlOption2 follows
            // both lists, so its offset depends on the two counts.
            noOfInAlarmAreas = TcUtility.GetByte(packet, ref index);
            List<byte> outAlarmControlLevels = new List<byte>();
            for (int x = 0; x < noOfInAlarmAreas; x++)
            {
                outAlarmControlLevels.Add(TcUtility.GetByte(packet, ref index));
            }

            alarmControl.OutAlarmControlLevels = outAlarmControlLevels;


            alarmControl.AlarmControlOption2 = TcUtility.GetByte(packet, ref index);

            // The whole combined door object is serialised, not just the alarm-control part.
            this.CombinedDoorOptions.AlarmControlData = alarmControl;
            return JsonSerializer.Serialize(this.CombinedDoorOptions);
        }
    }
}
