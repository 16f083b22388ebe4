/*
 * Converts a JSON-serialized CommsMsg into an EventCosInfo. Its hex Payload is decoded to bytes,
 * the COS type and timestamp are read through GalbevexProtocol, and the handler that
 * CosEventFactory maps to that type parses the bytes. Types with no handler become a generic event
 * carrying the type in hex. An ArgumentOutOfRangeException while decoding becomes a SYSTEM_ERROR
 * event holding the raw payload and the exception message, and other exceptions reach the caller.
 */
using System;
using System.Text.Json;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal partial class CosEventParser
    {
        public static EventCosInfo ParseEvent(string cosPayload)
        {
            // Deserialization sits outside the try, so malformed JSON throws to the caller.
            CommsMsg parsedCommsMsg = JsonSerializer.Deserialize<CommsMsg>(cosPayload);

            try
            {
                byte[] cosBytes = ByteArrayUtils.ConvertHexStringToByteArray(parsedCommsMsg.Payload);
                int cosType = GalbevexProtocol.ExtractCosType(cosBytes);
                DateTime cosTime = GalbevexProtocol.ExtractCosDateTime(cosBytes, 7);
                IEventCosHandler cosHandler = CosEventFactory.Instance.GetEventCosHandler((CosType)cosType, 0);
                EventCosInfo cosInfo = null;

                if (cosHandler != null)
                {
                    // Blocks on the async parse; GetResult rethrows the handler's exception
                    // directly rather than wrapped in an AggregateException.
                    cosInfo = cosHandler.ParseCosInfoAsync(parsedCommsMsg.ControllerId, cosBytes).GetAwaiter().GetResult();
                }
                else
                {
                    // With no handler for this CosType, a generic event is still
                    // produced so the message is not dropped.
                    cosInfo = new EventCosInfo
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ACCESS_PANEL, 0, parsedCommsMsg.ControllerId),
                        ControllerId = parsedCommsMsg.ControllerId,
                        OccurredTime = cosTime,
                        EventCode = EventCode.Event,
                        TimezoneId = parsedCommsMsg.TimezoneId,
                        EventInfoData = new EventInfoData()
                    };

                    // For example, a cosType of 26 is written as 0x1A.
                    cosInfo.EventInfoData.OtherInfo = $"0x{cosType.ToString("X")}";
                }
                // Set on both branches, so it overwrites any value the handler assigned.
                cosInfo.CosType = cosType;
                
                return cosInfo;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // The error event leaves OccurredTime and CosType at their defaults.
                EventCosInfo cosInfo = new EventCosInfo();
                cosInfo.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ACCESS_PANEL, 0, parsedCommsMsg.ControllerId);
                cosInfo.ControllerId = parsedCommsMsg.ControllerId;
                cosInfo.EventCode = EventCode.SYSTEM_ERROR;
                cosInfo.TimezoneId = parsedCommsMsg.TimezoneId;
                cosInfo.EventInfoData = new EventInfoData();

                cosInfo.EventInfoData.OtherInfo = parsedCommsMsg.Payload + ", " + ex.Message;

                return cosInfo;
            }
        }
    }
}
