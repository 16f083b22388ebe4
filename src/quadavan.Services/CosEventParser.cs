/*
 * Turns a controller message into an EventCosInfo. The hex payload is decoded and its CosType and
 * timestamp are read, then parsing goes to the handler that CosEventFactory caches for this
 * worker. Unmapped types still produce a generic controller event. An ArgumentOutOfRangeException
 * becomes a Debug event rather than an error.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal partial class CosEventParser
    {
        public static async Task<EventCosInfo> ParseEventAsync(string cosPayload, int workerId)
        {
            CommsMsg commsMsg = JsonSerializer.Deserialize<CommsMsg>(cosPayload);
            // The string overload only deserializes the JSON into a CommsMsg and delegates here.
            return await ParseEventAsync(commsMsg, workerId);
        }

        public static async Task<EventCosInfo> ParseEventAsync(CommsMsg eventMsg, int workerId)
        {
            try
            {
                byte[] cosPayloadBytes = ByteArrayUtils.ConvertHexStringToByteArray(eventMsg.Payload);
                int cosType = TecomProtocol.ExtractCosType(cosPayloadBytes);
                // The timestamp is read at offset 7 before the handler lookup, so a failure there
                // goes to the Debug path even when a handler exists.
                DateTime cosDateTime = TecomProtocol.ExtractCosDateTime(cosPayloadBytes, 7);

                IEventCosHandler cosEvent = CosEventFactory.Instance.GetEventCosHandler((CosType)cosType, workerId);
                EventCosInfo evInfo = null;
                if (cosEvent != null)
                {
                    evInfo = await cosEvent.ParseCosInfoAsync(eventMsg.ControllerId, cosPayloadBytes);
                }
                else
                {
                    // With no handler, a controller-level event with code Event is built from the
                    // message fields and the payload timestamp.
                    evInfo = new EventCosInfo();
                    evInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventMsg.ControllerId);
                    evInfo.ControllerId = eventMsg.ControllerId;

                    evInfo.OccurredTime = cosDateTime;
                    evInfo.EventCode = EventCode.Event;

                    evInfo.TimezoneId = eventMsg.TimezoneId;
                    evInfo.EventInfoData = new EventInfoData();
                    // The unhandled CosType is kept as upper-case hex, e.g. 26 becomes "0x1A".
                    evInfo.EventInfoData.OtherInfo = $"0x{cosType:X}";
                }
                // CosType is set on both the handler and the fallback result.
                evInfo.CosType = cosType;   
                return evInfo; // Return the parsed EventInfo object
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // This covers an ArgumentOutOfRangeException from decoding or from the handler.
                // The result keeps the raw payload and message but has no OccurredTime or CosType;
                // other exception types propagate.
                EventCosInfo evInfo = new EventCosInfo();
                evInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, eventMsg.ControllerId);
                evInfo.ControllerId = eventMsg.ControllerId;
                evInfo.EventCode = EventCode.Debug;
                evInfo.TimezoneId = eventMsg.TimezoneId;
                evInfo.EventInfoData = new EventInfoData();
                evInfo.EventInfoData.OtherInfo = eventMsg.Payload + ", " + ex.Message;
                return evInfo;
            }
        }
    }
}
