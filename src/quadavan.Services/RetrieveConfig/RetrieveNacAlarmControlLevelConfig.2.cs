/*
 * Decodes NAC alarm control level packets, taking the device name and the settings from fixed
 * offsets. It returns the settings as NacAlarmControlLevelData JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacAlarmControlLevelConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacAlarmControlLevelConfig(ICommsConnection commsConnection)
             : base(commsConnection, true) //true - skipping RAW DATA packets
        {
            _header = GalbevexProtocol.Header.NAC_CFG;
            _subHeader = GalbevexProtocol.SubHeader.NAC_ALARM_CONTROL_LEVEL;
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name is always read as a fixed 30-byte field at the name offset.
            return TcUtility.GetName(packet, GalbevexProtocol.BYTE_PKT_OFFSET_NAME, 30);
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new NacAlarmControlLevelData();

            int i = GalbevexProtocol.ALARM_CONTROL_LEVEL_BYTE_OFFSET_TIMEZONE;
            data.Timezone = TcUtility.GetUInt16(packet, ref i);
            // Four bytes are read without moving i, and the mask keeps the low 24 bits. Moving i
            // by 3 next means Flags takes up only three bytes.
            data.Flags = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF;
            i += 3;
            // MenuFlags is also masked to 24 bits, but i moves by 4, so the byte after it is
            // skipped.
            data.MenuFlags = (int)TcUtility.GetUInt32(packet, i) & 0x00FFFFFF;
            i += 4;  //assumed at the 4th bytes are reserved for something else.

            // The count is halved for the loop because each area entry is two bytes. A count of 6
            // gives 3 entries, and a count of 5 gives 2.
            byte numOfAreaControls = TcUtility.GetByte(packet, ref i);

            // When the count is zero, AreaControlList is left unset rather than empty.
            if (numOfAreaControls > 0)
            {
                data.AreaControlList = new List<AreaControl>();
                for (int j = 0; j < numOfAreaControls / 2; j++)
                {
                    var area = new AreaControl
                    {
                        AreaNumber = TcUtility.GetByte(packet, ref i),
                        Flags = TcUtility.GetByte(packet, ref i),
                    };
                    data.AreaControlList.Add(area);
                }
            }


            return JsonSerializer.Serialize(data, null);
        }
    }
}
