/*
 * Alarm handler for the Dgp, pump, expansion and 24V controller device types. For a BatteryFailure
 * entry it removes BatteryBackToNormal from the reset list, so that event does not clear the
 * failure.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.AlarmObjects;

[Alarm(DeviceType.Dgp)]
[Alarm(DeviceType.Pump)]
[Alarm(DeviceType.Pump2)]
[Alarm(DeviceType.ExpansionRelay)]
[Alarm(DeviceType.ExpansionSwitch)]
[Alarm(DeviceType.Controller24V)]
class DgpAlarm : AlarmBase
{ 
    public DgpAlarm(AlarmInfoMsg alarmInfoMsg) : base(alarmInfoMsg)
    {
    }

    public DgpAlarm(AlarmInfoMsg alarmInfoMsg, int incident) : base(alarmInfoMsg, incident)
    {
    }

    protected override void InitialiseResetList(EventCode alarmCode)
    {
        if (alarmCode == EventCode.BatteryFailure)
        {
            foreach (var resetEvent in _resetAlarmData.ResetEventList.Where(resetEvent => 
                         resetEvent != null && resetEvent.EventCode == alarmCode))
            {
                resetEvent!.ResetEvents.Remove(EventCode.BatteryBackToNormal);
            }
        }
    }
    
    /// <summary>
    /// Reruns the reset rule before the base clears entries, because UpdateAlarmAsync may just have
    /// replaced the entry's list with the one from the message.
    /// </summary>
    public override Task<bool> ResetEventAsync(EventCode eventCode, bool newAlarmCondition = false)
    {
        if (newAlarmCondition)
        {
            InitialiseResetList(eventCode);
        }
        
        return base.ResetEventAsync(eventCode, newAlarmCondition);
    }
}
