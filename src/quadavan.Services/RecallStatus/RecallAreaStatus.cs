/*
 * Turns an area parameters reply into a single state event for one area. The reply's record number
 * picks the area's device UID, and the 16-bit status word that follows picks ambushed, armed or
 * disarmed. Replies with any other header queue nothing.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.Area)]
internal class RecallAreaStatus : BaseRecallStatus
{
    public RecallAreaStatus(ICommsConnection commsConnection)
         : base(commsConnection)
    {
        _header = Header.RecallAreaParameters;
        _statusLength = 2;
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        if (response.GetByte(0) == (byte)Header.AreaParameters)
        {
            // The record number read here is the area number used in the device UID.
            var offset = 2;
            var number = response.GetByte(ref offset);
            var uid = UidHelper.BuildDeviceUid(DeviceType.Area, _controllerData.Id, number);
            int data = response.GetUInt16(ref offset);
            var eventCodes = new List<EventCode>();

            //highest priority event
            if (data.IsBitSet(8) == true)
            {
                // Bit 8 outranks bit 7, so an ambushed area reports only AreaAmbushedEvent, with
                // no armed or disarmed state.
                eventCodes.Add(EventCode.AreaAmbushedEvent);
            }
            else
            {
                // For example, a word of 0x0080 gives ArmedState and 0x0000 gives DisarmedState.
                eventCodes.Add(data.IsBitSet(7) == true ? EventCode.ArmedState : EventCode.DisarmedState);
            }
            await EventServiceClient.AddMultiStatusChangedToQueue(uid, eventCodes, _commsConnection.WorkerId);
        }
    }
}
