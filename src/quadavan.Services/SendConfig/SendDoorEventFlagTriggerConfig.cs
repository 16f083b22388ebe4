/*
 * Builds and sends door event flag trigger packets for controllers that are not NAC models. NAC
 * models are skipped in both methods. The pack method only returns the bytes, which leaves the
 * sending to a derived class. The delete method sends a short packet that names only the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    abstract class SendDoorEventFlagTriggerConfig : SendBaseConfig
    {
        public SendDoorEventFlagTriggerConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected byte[] PackDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData)
        {
            // A null return tells the caller there is no packet to send for NAC models.
            if (TcUtility.IsNACModel(_nodeType))
                return null;

            List<byte> pkt = new List<byte>();
            pkt.Add((byte)GalbevexProtocol.Header.DoorEventFlagTrigger);
            List<byte> body = new List<byte>();
            var deviceNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            body.Add((byte)deviceNr);    // device nr
            // With null data, the body holds only the device number and the length byte is 1. With
            // data, the body adds the flag, the active time and the preferred camera, which is
            // written as 0 when no camera is set.
            if (doorEventFlagTrigerData != null)
            {
                body.Add(doorEventFlagTrigerData.DoorEventFlag);
                TcUtility.AddUInt16(body, doorEventFlagTrigerData.ActiveTime);
                body.Add(doorEventFlagTrigerData.PreferredCamera.GetValueOrDefault());
            }
            pkt.Add((byte)(body.Count));
            pkt.AddRange(body);
            return pkt.ToArray();
        }

        protected virtual async Task<ErrorCode> DeleteDoorEventFlagConfig()
        {
            if (!TcUtility.IsNACModel(_nodeType))
            {
                List<byte> pkt = new List<byte>();
                pkt.Add((byte)GalbevexProtocol.Header.DoorEventFlagTrigger);
                var deviceNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                // The length byte is fixed at 1 because only the device number byte follows.
                pkt.Add(1);
                pkt.Add((byte)deviceNr);    // device nr
                return await SendPacketToController(pkt);
            }
            return ErrorCode.NoError;
        }
    }
}
