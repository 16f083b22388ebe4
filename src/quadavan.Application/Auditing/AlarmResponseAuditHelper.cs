/*
 * Builds the audit record for alarm-response edits: an InitAlarmResponseAudit overload stores a
 * new UmsAuditInfo in the inherited _umsAuditInfo field, and AddAlarmResponseTextChangeLog then
 * appends one ChangeLog for each field that differs. An Init overload must run first, because the
 * change-log method writes into _umsAuditInfo.ChangeLogs without creating it.
 */
#nullable disable

using System.Collections.Generic;
using Abp.Configuration;
using AutoMapper;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing;

public class AlarmResponseAuditHelper : AuditHelper
{
    public AlarmResponseAuditHelper()
    {
    }

    public void InitAlarmResponseAudit(
        AlarmResponseEditDto input,
        AlarmResponse alarmResponse,
        int operatorId,
        DbActionType actionType = DbActionType.Added)
    {
        // The DTO takes precedence over the stored entity for the id. When both are null or no id
        // is present, nothing is assigned and any earlier _umsAuditInfo stays in place.
        if ((input != null ? input.Id : alarmResponse?.Id) is { } id)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.AlarmResponse, 0, id);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = operatorId,
                DeviceName = input != null ? input.ResponseId : alarmResponse.ResponseId,
                EventUid = uid,
                DeviceType = DeviceType.AlarmResponse,
                DbActionType = actionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }
    }

    public void InitAlarmResponseAudit(
        int alarmResponseId,
        int operatorId)
    {
        // Used when only the id is known, so the name is the fixed text "AlarmResponse" and the
        // action is always Added.
        var uid = UidHelper.BuildDeviceUid(DeviceType.AlarmResponse, 0, alarmResponseId);
        _umsAuditInfo = new UmsAuditInfo
        {
            OperatorId = operatorId,
            DeviceName = "AlarmResponse",
            EventUid = uid,
            DeviceType = DeviceType.AlarmResponse,
            DbActionType = DbActionType.Added,
            ChangeLogs = new List<ChangeLog>()
        };
    }

    public void AddAlarmResponseTextChangeLog(AlarmResponseEditDto input, AlarmResponse alarmResponse)
    {
        // A null input records nothing. With a non-null input, alarmResponse must also be
        // non-null, since its ResponseId and Text are read for comparison.
        if (input != null)
        {
            if (input.ResponseId != alarmResponse.ResponseId)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "ResponseId",
                    Old = alarmResponse.ResponseId,
                    New = input.ResponseId
                });
            }

            if (input.Text != alarmResponse.Text)
            {
                // Text changes are logged under the field name "ResponseText" rather than the
                // property name.
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "ResponseText",
                    Old = alarmResponse.Text,
                    New = input.Text
                });
            }
        }
    }
}
