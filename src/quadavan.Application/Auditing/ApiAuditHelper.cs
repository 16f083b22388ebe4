/*
 * Records audit data for API devices. InitApiAudit stores a new UmsAuditInfo in the inherited
 * _umsAuditInfo field. AddApiNameChangeLog and AddApiChangesLog then append ChangeLog entries for
 * fields that differ between the submitted DTO and the stored Device, so InitApiAudit must run
 * before them.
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

public class ApiAuditHelper : AuditHelper
{
    public ApiAuditHelper()
    {
    }

    public void InitApiAudit(
        CreateOrEditApiDto input,
        Device api,
        int operatorId,
        DbActionType actionType = DbActionType.Added)
    {
        // Both an id and a device type are required, each taken from the DTO when it is present
        // (ApiType cast to DeviceType) and otherwise from the entity. If either is missing,
        // _umsAuditInfo is left untouched.
        if ((input != null ? input.Id : api?.Id) is { } id
            && (input != null ? (DeviceType)input.ApiType : api?.Type) is { } deviceType)
        {
            var uid = UidHelper.BuildDeviceUid(deviceType, 0, id);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = operatorId,
                DeviceName = input != null ? input.Name : api.Name,
                EventUid = uid,
                DeviceType = deviceType,
                DbActionType = actionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }
    }

    public void AddApiNameChangeLog(CreateOrEditApiDto input, Device api)
    {
        if (input != null)
        {
            if (input.Name != api.Name)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "Name",
                    Old = api.Name,
                    New = input.Name
                });
            }
        }
    }

    public void AddApiChangesLog(CreateOrEditApiDto input, Device api)
    {
        if (input != null)
        {
            if (input.Enabled != api.Enabled)
            {
                // Booleans are stored through ToString, so switching from enabled to disabled logs
                // Old "True" and New "False".
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = nameof(input.Enabled),
                    Old = api.Enabled.ToString(),
                    New = input.Enabled.ToString(),
                });
            }
        }

        if (input != null)
        {
            if (input.Identity != api.Identity)
            {
                // Both sides are written as "*", so the log shows that the identity changed
                // without storing either value.
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                {
                    Field = "APIKey",
                    Old = "*",
                    New = "*"
                });
            }
        }
    }
}
