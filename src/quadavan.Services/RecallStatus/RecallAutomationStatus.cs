/*
 * Turns an automation parameters reply into one on or off event for the automation device named by
 * the reply's record number. The reply carries a command state and a raw level. The level is
 * scaled to a percentage, the two values together choose the event, and the single-event list is
 * queued under that device's UID.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.Automation)]
internal class RecallAutomationStatus : BaseRecallStatus
{
    public RecallAutomationStatus(ICommsConnection commsConnection)
           : base(commsConnection)
    {
        _header = Header.RecallAutomationParameters;
        _statusLength = 5;
    }

    private int ConvertToPercentage(int value)
    {
        // Scales a 0..255 level to 0..100, rounding half up. For example, 128 gives 50.2 + 0.5, so
        // 50, and 255 gives 100.
        return (int)(((float)value * 100d) / 0xFF + 0.5);
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        if (response.GetByte(0) == (byte)Header.AutomationParameters)
        {
            var offset = 2;
            var number = response.GetByte(ref offset);
            var uid = UidHelper.BuildDeviceUid(DeviceType.Automation, _controllerData.Id, number);
            // Two 16-bit values are read; the fifth status byte is not used.
            var cmdState = response.GetInt16(ref offset);
            int status = response.GetInt16(ref offset);

            status = ConvertToPercentage(status);
            var eventCodes = new List<EventCode>();

            // Highest priority event first
            if (cmdState > 0)
            {
                // A positive command state reports on whatever the level is; a zero or negative
                // state falls through to the level check.
                eventCodes.Add(EventCode.DeviceOn);
            }
            else
            {
                if (status > 0)
                {
                    // Without a command state, only a full level counts as on. Raw 254 gives 99.6
                    // + 0.5, so 100 and DeviceOn, while raw 253 gives 99 and DeviceOff.
                    eventCodes.Add(status == 100 ? EventCode.DeviceOn : EventCode.DeviceOff);
                }
                else
                {
                    eventCodes.Add(EventCode.DeviceOff);
                }
            }

            await EventServiceClient.AddMultiStatusChangedToQueue(uid, eventCodes, _commsConnection.WorkerId);
        }
    }
}
