/*
 * Prepares the alarm audit record held in the inherited _umsAuditInfo field. The alarm type
 * doubles as the device type. The second overload adds the response text.
 */
using System.Collections.Generic;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class AlarmAuditHelper: AuditHelper
    {
        public AlarmAuditHelper()
        {

        }

        public void InitAlarmAudit(AlarmType alarmType, AlarmViewDto input, int operatorId, DbActionType actionType = DbActionType.CreateOrUpdate)
        {
            // The uid comes from the alarm type cast to a device type, a fixed 0, and the alarm's
            // Id.
            var eventUid = UidHelper.BuildDeviceUid((DeviceType)alarmType, 0, input.Id);
            // Each call replaces any earlier record, starting with an empty change-log list.
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = operatorId,
                DeviceName = input.AlarmDescription,
                EventUid = eventUid,
                DeviceType = (DeviceType)alarmType,
                DbActionType = actionType,
                ExtraInfo = input.AlarmUid,
                ChangeLogs = new List<ChangeLog>()
            };
        }

        public void InitAlarmAudit(AlarmType alarmType, AlarmViewDto input, string response, int operatorId, DbActionType actionType = DbActionType.CreateOrUpdate)
        {
            InitAlarmAudit(alarmType, input, operatorId, actionType);
            // Set only after the call above, which creates a fresh record and would discard an
            // earlier value.
            _umsAuditInfo.ReponseText = response;
        }
    }
}
