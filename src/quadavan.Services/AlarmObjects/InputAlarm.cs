/*
 * Alarm handler for input devices. An InputProve entry is reset only by InputProveBackToNormal,
 * whatever list the message supplied; this rule runs only when the alarm is created, since
 * ResetEventAsync is not overridden here. Acknowledging also sends a short button press to the
 * device uid, after the base step and whether or not the alarm completed.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.AlarmObjects;

[Alarm(DeviceType.Input)]
class InputAlarm : AlarmBase
{
    public InputAlarm(AlarmInfoMsg alarmInfoMsg) : base(alarmInfoMsg)
    {
    }

    public InputAlarm(AlarmInfoMsg alarmInfoMsg, int incident) : base(alarmInfoMsg, incident)
    {
    }

    protected override void InitialiseResetList(EventCode alarmCode)
    {
        if (alarmCode == EventCode.InputProve)
        {
            foreach (var resetEvent in _resetAlarmData.ResetEventList.Where(resetEvent => 
                         resetEvent != null && resetEvent.EventCode == alarmCode))
            {
                resetEvent!.ResetEvents = new List<EventCode> { EventCode.InputProveBackToNormal };
            }
        }
    }

    public override async Task<bool> AcknowledgeAsync()
    {
        var completed = await base.AcknowledgeAsync();
        await PanelCommsServiceClient.SendControlActionAsync(ControlCommand.ButtonShortPress, AlarmUid);
        
        return completed;
    }
}
