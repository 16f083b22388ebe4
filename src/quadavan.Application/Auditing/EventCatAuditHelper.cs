/*
 * Builds the audit record for an edit to one device's event category. InitEventCatAudit must run
 * first: it replaces the shared _umsAuditInfo with a new object whose ChangeLogs list is empty.
 * AddEventCatChangesLog then compares the submitted input with the stored category and appends one
 * ChangeLog for each of seven settings that differ, with the old and new values stored as text.
 */
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;


namespace quadavan.Auditing
{
    public partial class EventCatAuditHelper : AuditHelper
    {
        public EventCatAuditHelper() : base()
        {

        }
        /// <summary>
        /// The caller's description is stored in DeviceName. ExtraInfo joins the device's DeviceUid
        /// and the event code with a hyphen, so the record names the category that was edited.
        /// </summary>
        public void InitEventCatAudit(Device device, EventCode eventCode, int operatorId, string description, DbActionType dbActionType = DbActionType.Modified)
        {
            string eventUid = UidHelper.BuildDeviceUid(DeviceType.Device, 0, device.Id);
            // A new info object replaces any earlier one, so change logs added before this call do
            // not carry over.
            _umsAuditInfo = new()
            {
                OperatorId = operatorId,
                DeviceName = description,
                EventUid = eventUid,
                DeviceType = DeviceType.Device,
                ExtraInfo = $"{device.DeviceUid}-{eventCode}",
                DbActionType = dbActionType,
                ChangeLogs = []
            };
        }
        /// <summary>
        /// Logs nothing if either argument is null. It relies on _umsAuditInfo.ChangeLogs already
        /// existing, as InitEventCatAudit sets up. Fields are checked in a fixed order, so the logs
        /// always list Priority first and PersistentAlarm last.
        /// </summary>
        internal void AddEventCatChangesLog(EditDeviceEventsInput input, EventCategory eventCat)
        {
            if (input != null && eventCat != null)
            {
                if (input.Priority != eventCat.Priority)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "Priority",
                        Old = eventCat.Priority.ToString(),
                        New = input.Priority.ToString()
                    });
                }
                // The comparison is ordinal and treats null and "" as different. Changing null to
                // "" therefore logs a "None" to "None" entry, because both empty forms are shown
                // as "None".
                if (input.CustomText != eventCat.CustomText)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "CustomText",
                        Old = string.IsNullOrEmpty(eventCat.CustomText) ? "None" : eventCat.CustomText,
                        New = string.IsNullOrEmpty(input.CustomText) ? "None" : input.CustomText
                    });
                }
                if (input.AlarmMonitor != eventCat.AlarmMonitor)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "AlarmMonitor",
                        Old = $"{eventCat.AlarmMonitor}",
                        New = $"{input.AlarmMonitor}"
                    });
                }
                if (input.PriorityAlarmOverlay != eventCat.PriorityAlarmOverlay)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "PriorityAlarmOverlay",
                        Old = $"{eventCat.PriorityAlarmOverlay}",
                        New = $"{input.PriorityAlarmOverlay}"
                    });
                }
                if (input.OutputToApi != eventCat.OutputToApi)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "OutputToApi",
                        Old = $"{eventCat.OutputToApi}",
                        New = $"{input.OutputToApi}"
                    });
                }
                if (input.EmailOnEvent != eventCat.EmailOnEvent)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "EmailOnEvent",
                        Old = $"{eventCat.EmailOnEvent}",
                        New = $"{input.EmailOnEvent}"
                    });
                }
                if (input.PersistentAlarm != eventCat.PersistentAlarm)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = "PersistentAlarm",
                        Old = $"{eventCat.PersistentAlarm}",
                        New = $"{input.PersistentAlarm}"
                    });
                }
            }
        }
    }
}
