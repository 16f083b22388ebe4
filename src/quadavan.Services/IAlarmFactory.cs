/*
 * Contract for getting an alarm handler for a device type; its overloads take the same messages as
 * the two handler constructors, one with an incident number and one without.
 */
using quadavan.Services.AlarmObjects;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services;

public interface IAlarmFactory
{
    IAlarmHandler GetAlarmHandler(DeviceType deviceType, AlarmInfoMsg alarmInfoMsg, int incident);
    IAlarmHandler GetAlarmHandler(DeviceType deviceType, AlarmInfoMsg alarmInfoMsg);
}
