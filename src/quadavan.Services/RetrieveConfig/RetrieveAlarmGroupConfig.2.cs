#nullable enable

using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Handles retrieval of alarm group configuration from the controller.
    /// </summary>
    [Config(DeviceType.AlarmArea)]
    internal class RetrieveAlarmGroupConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RetrieveAlarmGroupConfig"/> class.
        /// </summary>
        /// <param name="commsConnection">The communication connection instance.</param>
        public RetrieveAlarmGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.AreaConfig;
        }
        
        
        /// <summary>
        /// Decodes a response packet containing alarm group configuration data.
        /// </summary>
        /// <param name="packet">The byte array of the received packet.</param>
        /// <returns>A JSON string with the decoded data.</returns>
        protected override string DecodePacket(byte[] packet)
        {
            var data = new AlarmGroupData();
            // Field data starts at offset 3; the bytes before it are not decoded here.
            var index = 3;
            
            data.TextWord = TcUtility.GetUInt16(packet, ref index);
            data.Area = TcUtility.GetByte(packet, ref index);
            data.AreaGroup = TcUtility.GetByte(packet, ref index);
            data.AlarmGroupFlags = TcUtility.GetByte(packet, ref index);
            data.UserCategories = TcUtility.GetByte(packet, ref index);
            var alarmGroupFlags2 = TcUtility.GetByte(packet, ref index);
            // The second flags byte forms bits 8 to 15, e.g. first 0x05 and second 0x01 give
            // 0x0105.
            data.AlarmGroupFlags |= (uint)(alarmGroupFlags2 << 8);
            // This overload takes the index by value, so it is advanced by hand past the four
            // bytes.
            data.Menus = TcUtility.GetUInt32(packet, index);
            index += 4;
            data.TimezoneNo = TcUtility.GetByte(packet, ref index);
            
            data.AlternateAlarmGroup = TcUtility.GetByte(packet, ref index);
            // 0xff is kept as is; any other value is made one-based, e.g. 0 becomes 1.
            if (data.AlternateAlarmGroup != 0xff)
            {
                data.AlternateAlarmGroup++;
            }
            
            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Builds the list of alarm groups to be requested based on the message start and end UIDs.
        /// </summary>
        protected override void BuildRequestingList()
        {
            var startNum = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Requests are clamped to the range 11 to 255; if the start exceeds the end after
            // clamping, nothing is requested.
            if (startNum < 11)
                startNum = 11;
            var endNum = UidHelper.GetDeviceNumber(_msg.EndUid);
            if (endNum > 255)
                endNum = 255;
            for (int i = startNum; i <= endNum; i++)
            {
                _requestList.Add(i);
            }
        }
    }
}
