/*
 * Gives config senders shared helpers for the door event flag trigger record, sub-header 0x76.
 * Packing builds a length-prefixed record for one door, and deleting sends a one-door delete
 * request; both return early for NAC models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{

    internal abstract class SendDoorEventFlagTriggerConfig : SendBaseConfig
    {
        public SendDoorEventFlagTriggerConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected byte[] PackDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData)
        {
            // NAC models get null instead of a packet, so callers must handle a null result.
            if (TcUtility.IsNACModel(_nodeType))
            {
                return null;
            }

            // Layout is 0x76, a length byte, then the inner bytes: device number, flag, ActiveTime
            // through AddUInt16, and the preferred camera.
            var dataList = new List<byte> { 0x76 };
            var innerData = new List<byte>();

            int deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            innerData.Add((byte)deviceNo);
            // With null trigger data only the device number is written, so the length byte is 1.
            if (doorEventFlagTrigerData != null)
            {
                innerData.Add(doorEventFlagTrigerData.DoorEventFlag);
                TcUtility.AddUInt16(innerData, doorEventFlagTrigerData.ActiveTime);
                // A missing preferred camera is sent as 0.
                innerData.Add(doorEventFlagTrigerData.PreferredCamera.GetValueOrDefault());
            }

            dataList.Add((byte)innerData.Count);
            dataList.AddRange(innerData);
            return dataList.ToArray();
        }

        protected virtual async Task<ErrorCode> DeleteDoorEventFlagConfig()
        {
            if (!TcUtility.IsNACModel(_nodeType))
            {
                var dataList = new List<byte>();

                // Delete the door config
                dataList.Add(0x76);
                int deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                // Unlike the pack layout, the byte after 0x76 is a door count, followed by that
                // door's number.
                dataList.Add(0x01); // 1 door to delete
                dataList.Add((byte)deviceNo);
                return await SendPacketToController(dataList);
            }

            // NAC models send nothing and report NoError.
            return ErrorCode.NoError;
        }
    }
}
