/*
 * Alarm handler for the Controller device type that extends the Dgp battery rule. For a
 * BatteryFailure entry, the Dgp rule first removes BatteryBackToNormal, and this override then
 * also removes AcFail, PowerFail, PowerFailOver24Hours and HighBatteryVoltage, so none of these
 * events clears a battery failure. Because DgpAlarm reruns the rule for new conditions, it also
 * applies after an update replaces the list.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.AlarmObjects;

[Alarm(DeviceType.Controller)]
class ControllerAlarm : DgpAlarm
{ 
    public ControllerAlarm(AlarmInfoMsg alarmInfoMsg) : base(alarmInfoMsg)
    {
    }
    
    public ControllerAlarm(AlarmInfoMsg alarmInfoMsg, int incident) : base(alarmInfoMsg, incident)
    {
    }

    protected override void InitialiseResetList(EventCode alarmCode)
    {
        base.InitialiseResetList(alarmCode);

        // Beyond the Dgp rule, only the battery failure entry changes here.
        if (alarmCode == EventCode.BatteryFailure)
        {
            foreach (var resetEvent in _resetAlarmData.ResetEventList.Where(resetEvent => 
                         resetEvent != null && resetEvent.EventCode == alarmCode))
            {
                resetEvent!.ResetEvents.Remove(EventCode.AcFail);
                resetEvent!.ResetEvents.Remove(EventCode.PowerFail);
                resetEvent!.ResetEvents.Remove(EventCode.PowerFailOver24Hours);
                resetEvent!.ResetEvents.Remove(EventCode.HighBatteryVoltage);
            }
        }
    }
}
