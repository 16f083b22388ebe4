/*
 * Records before-and-after audit entries for automations and their triggers and actions. The
 * caller first passes the request DTO and the stored entity, as it was, to one of the
 * InitAutomationAudit overloads. That call keeps the entity as the old snapshot and builds
 * _umsAuditInfo with an empty change list. After the update, the caller passes the new entity to
 * the matching AddDeviceChangesLog overload, which compares it field by field with the snapshot
 * and appends one ChangeLog for each differing field. Device names, time zone names and command
 * type labels come from caller-supplied delegates, while action extra parameters are decoded from
 * JSON and turned into readable text here.
 */
using Abp.Collections.Extensions;
using Abp.Domain.Entities.Auditing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Auditing
{
    /// <summary>
    /// Builds on AuditHelper, which supplies _umsAuditInfo, GetRegionName and
    /// ApplyDateTimeFormatLocalTime. Each of the three private snapshot fields holds the entity
    /// given to the matching InitAutomationAudit overload and stays null until that call. One
    /// instance holds a single _umsAuditInfo, so it audits one object at a time. A later Init call
    /// that resolves an id replaces the record built earlier.
    /// </summary>
    public class AutomationAuditHelper : AuditHelper
    {
        /// <summary>
        /// Automation Devices Info.
        /// </summary>
        private Device? _automation = null;
        
        /// <summary>
        /// Automation Triggers Info.
        /// </summary>
        private AutomationTrigger? _trigger = null;
        
        /// <summary>
        /// Automation Actions Info.
        /// </summary>
        private AutomationAction? _action = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AutomationAuditHelper() { }

        #region Automation

        // 이전 상태 정보로 초기화
        /// <summary>
        /// Create and initialize new automation audit object.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="automation"></param>
        /// <param name="operatorId"></param>
        /// <param name="actionType"></param>
        public void InitAutomationAudit(CreateOrEditAutomationDto input, Device? automation, int operatorId, DbActionType actionType = DbActionType.INSERT)
        {
            // Keeps the stored automation as the old-state snapshot for the Device overload of
            // AddDeviceChangesLog. It is stored even when no audit record is built below.
            _automation = automation;
            // When a DTO is given, its Id alone decides, even if that Id is null. The entity's Id
            // is used only when there is no DTO. If neither yields an id, no record is built and
            // _umsAuditInfo keeps whatever it held before.
            var automationId = input != null ? input.Id : (automation != null ? automation.Id : (int?)null);
            if (automationId != null)
            {
                // The event uid is built from the RedM2MAction device type, a zero middle argument
                // and the automation id.
                var eventUid = UidHelper.BuildDeviceUid(DeviceType.RedM2MAction, 0, automationId.Value);
                // DeviceName prefers the DTO's name. The automation is read only when no DTO was
                // given, and in that case the id check above guarantees the automation is
                // non-null.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = input != null ? input.Name : automation.Name,
                    EventUid = eventUid,
                    DeviceType = DeviceType.RedM2MAction,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                };
            }
        }

        /// <summary>
        /// Create and initialize new automation trigger audit object.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="trigger"></param>
        /// <param name="operatorId"></param>
        /// <param name="actionType"></param>
        public void InitAutomationAudit(CreateOrEditAutomationTriggerDto input, AutomationTrigger? trigger, int operatorId, string? ParentName, DbActionType actionType = DbActionType.INSERT, string? OtherInfo = null)
        {
            // Keeps the stored trigger as the snapshot for the trigger overload of
            // AddDeviceChangesLog, whether or not a record is built.
            _trigger = trigger;
            // Same id rule as the automation overload: a non-null DTO decides alone, and without
            // an id nothing is built.
            var triggerId = input != null ? input.Id : (trigger != null ? trigger.Id : (int?)null);
            if (triggerId != null)
            {
                // Trigger records get their uid from the RedM2MTrigger device type and the trigger
                // id.
                var eventUid = UidHelper.BuildDeviceUid(DeviceType.RedM2MTrigger, 0, triggerId.Value);
                // Unlike the automation overload, DeviceName is the caller's ParentName, not a
                // name from the DTO or entity, and the optional OtherInfo text is stored with the
                // record.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = ParentName,
                    EventUid = eventUid,
                    DeviceType = DeviceType.RedM2MTrigger,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                    OtherInfo = OtherInfo,
                };
            }
        }

        /// <summary>
        /// Create and initialize new automation action audit object.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="action"></param>
        /// <param name="operatorId"></param>
        /// <param name="actionType"></param>
        public void InitAutomationAudit(CreateOrEditAutomationActionDto input, AutomationAction? action, int operatorId, string? ParentName, DbActionType actionType = DbActionType.INSERT, string? OtherInfo = null)
        {
            // Keeps the stored action as the snapshot for the action overload of
            // AddDeviceChangesLog.
            _action = action;
            // Same id rule as the other overloads: the DTO's Id wins whenever a DTO is passed.
            var actionId = input != null ? input.Id : (action != null ? action.Id : (int?)null);
            if (actionId != null)
            {
                // Action records use the RedM2MActionParam device type with the action id.
                var eventUid = UidHelper.BuildDeviceUid(DeviceType.RedM2MActionParam, 0, actionId.Value);
                // As with triggers, the displayed name is the caller's ParentName, and OtherInfo
                // is carried along unchanged.
                _umsAuditInfo = new UmsAuditInfo 
                {
                    OperatorId = operatorId,
                    DeviceName = ParentName,
                    EventUid = eventUid,
                    DeviceType = DeviceType.RedM2MActionParam,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                    OtherInfo = OtherInfo,
                };
            }
        }

        /// <summary>
        /// Create new automation audit object with old and update values.
        /// </summary>
        /// <param name="automation"></param>
        public void AddDeviceChangesLog(Device? automation, bool excludeEnabled = false)
        {
            // Logs nothing unless both the snapshot from InitAutomationAudit and the new state are
            // present. Each entry goes into _umsAuditInfo.ChangeLogs, so that Init call must have
            // built the record first.
            if (_automation != null && automation != null)
            {
                // The four checks are independent. An update that changes both name and region
                // adds two entries, in the order Name, Note, Region, Enabled.
                if (automation.Name != _automation.Name)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Name",
                        Old = _automation.Name,
                        New = automation.Name,
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // Description differences are recorded under the label Note.
                if (automation.Description != _automation.Description)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Note",
                        Old = _automation.Description,
                        New = automation.Description,
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // Region ids are compared, but both sides are logged as names resolved through
                // GetRegionName.
                if (automation.RegionId != _automation.RegionId)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Region",
                        Old = GetRegionName(_automation.RegionId),
                        New = GetRegionName(automation.RegionId),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // With excludeEnabled true, an Enabled change is never recorded. Otherwise both
                // sides are logged as bool text, e.g. Old True and New False.
                if (!excludeEnabled && automation.Enabled != _automation.Enabled)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Enabled",
                        Old = _automation.Enabled.ToString(),
                        New = automation.Enabled.ToString(),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }
            }
        }

        /// <summary>
        /// Add automation trigger changes with old and updated values.
        /// </summary>
        /// <param name="trigger"></param>
        public async Task AddDeviceChangesLog(AutomationTrigger? trigger, DeviceNameFromUid deviceNameFromUid, TzNameFromId tzNameFromId)
        {
            // Logs nothing unless there is both a snapshot from the trigger Init overload and a
            // new trigger. This overload is async because event-trigger device names come from the
            // awaited deviceNameFromUid delegate.
            if (_trigger != null && trigger != null)
            {
                // Operation logic is compared for every trigger type.
                if (trigger.OperationLogic != _trigger.OperationLogic)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Operation Logic",
                        Old = _trigger.OperationLogic.ToString(),
                        New = trigger.OperationLogic.ToString(),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // A changed trigger type is logged as a single Type entry, and it skips every
                // type-specific comparison below. Event or schedule details are compared only when
                // the type is unchanged.
                if (trigger.TriggerType != _trigger.TriggerType)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Type",
                        Old = _trigger.TriggerType.ToString(),
                        New = trigger.TriggerType.ToString(),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }
                else if (AutomationTrigger.IsEventTrigger(trigger.TriggerType))
                {
                    // For event triggers, the device uid of each side is turned into a name by
                    // awaiting the delegate, once per side.
                    if (trigger.DeviceUid != _trigger.DeviceUid)
                    {
                        ChangeLog log = new ChangeLog
                        {
                            Field = "Device",
                            Old = await deviceNameFromUid(_trigger.DeviceUid),
                            New = await deviceNameFromUid(trigger.DeviceUid),
                        };
                        _umsAuditInfo.ChangeLogs.Add(log);
                    }

                    // A changed event code is logged alone. The macro address is compared only
                    // when the code is unchanged and equals InputMacro.
                    if (trigger.EventCode != _trigger.EventCode)
                    {
                        ChangeLog log = new ChangeLog
                        {
                            Field = "Event",
                            Old = _trigger.EventCode.ToString(),
                            New = trigger.EventCode.ToString(),
                        };
                        _umsAuditInfo.ChangeLogs.Add(log);
                    }
                    else if (trigger.EventCode == EventCode.InputMacro)
                    {
                        // For InputMacro triggers, DeviceAddress is compared and logged under the
                        // Macro label.
                        if (trigger.DeviceAddress != _trigger.DeviceAddress)
                        {
                            var log = new ChangeLog
                            {
                                Field = "Macro",
                                Old = _trigger.DeviceAddress.ToString(),
                                New = trigger.DeviceAddress.ToString(),
                            };
                            _umsAuditInfo.ChangeLogs.Add(log);
                        }
                    }
                }
                else if (trigger.TriggerType == TriggerType.Schedule)
                {
                    // Schedule triggers: time zone ids are compared, and both sides are logged as
                    // names from tzNameFromId.
                    if (trigger.LocationTz != _trigger.LocationTz)
                    {
                        ChangeLog log = new ChangeLog
                        {
                            Field = "Location",
                            Old = tzNameFromId(_trigger.LocationTz),
                            New = tzNameFromId(trigger.LocationTz),
                        };
                        _umsAuditInfo.ChangeLogs.Add(log);
                    }


                    // Both trigger times are rendered through ApplyDateTimeFormatLocalTime before
                    // logging.
                    if (trigger.TriggerTime != _trigger.TriggerTime)
                    {
                        ChangeLog log = new ChangeLog
                        {
                            Field = "Time",
                            Old = ApplyDateTimeFormatLocalTime(_trigger.TriggerTime),
                            New = ApplyDateTimeFormatLocalTime(trigger.TriggerTime),
                        };
                        _umsAuditInfo.ChangeLogs.Add(log);
                    }


                    // As with the trigger type, a changed repeat type is logged alone, and the
                    // repeat-specific fields below are checked only when it is unchanged. For
                    // example, going from Weekly to Monthly logs just the Repeat entry and no
                    // day-list entry.
                    if (trigger.RepeatType != _trigger.RepeatType)
                    {
                        ChangeLog log = new ChangeLog
                        {
                            Field = "Repeat",
                            Old = _trigger.RepeatType.ToString(),
                            New = trigger.RepeatType.ToString(),
                        };
                        _umsAuditInfo.ChangeLogs.Add(log);
                    }
                    else
                    {
                        // HourlyInterval compares Interval. A repeat type with no branch here adds
                        // nothing beyond the location, time and repeat checks above.
                        if (trigger.RepeatType == RepeatType.HourlyInterval)
                        {
                            if (trigger.Interval != _trigger.Interval)
                            {
                                ChangeLog log = new ChangeLog
                                {
                                    Field = "Interval",
                                    Old = _trigger.Interval.ToString(),
                                    New = trigger.Interval.ToString(),
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                        else if (trigger.RepeatType == RepeatType.Weekly)
                        {
                            // Weekly compares SpecificDaysOfWeek with != and logs both sides in
                            // the form produced by SpecificDaysOfWeekToString.
                            if (trigger.SpecificDaysOfWeek != _trigger.SpecificDaysOfWeek)
                            {
                                ChangeLog log = new ChangeLog
                                {
                                    Field = "SpecificDaysOfWeek",
                                    Old = _trigger.SpecificDaysOfWeekToString(),
                                    New = trigger.SpecificDaysOfWeekToString()
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                        else if (trigger.RepeatType == RepeatType.Monthly)
                        {
                            // Monthly does the same with SpecificDaysOfMonth and its own string
                            // form.
                            if (trigger.SpecificDaysOfMonth != _trigger.SpecificDaysOfMonth)
                            {
                                ChangeLog log = new ChangeLog
                                {
                                    Field = "SpecificDaysOfMonth",
                                    Old = _trigger.SpecificDaysOfMonthToString(),
                                    New = trigger.SpecificDaysOfMonthToString()
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                        else if (trigger.RepeatType == RepeatType.FirstDayOfMonth)
                        {
                            // FirstDayOfMonth and LastDayOfMonth both compare DayOfWeek and differ
                            // only in the label written to the log.
                            if (trigger.DayOfWeek != _trigger.DayOfWeek)
                            {
                                ChangeLog log = new ChangeLog
                                {
                                    Field = "FirstDaysOfMonth",
                                    Old = _trigger.DayOfWeek.ToString(),
                                    New = trigger.DayOfWeek.ToString()
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                        else if (trigger.RepeatType == RepeatType.LastDayOfMonth)
                        {
                            if (trigger.DayOfWeek != _trigger.DayOfWeek)
                            {
                                ChangeLog log = new ChangeLog
                                {
                                    Field = "LastDaysOfMonth",
                                    Old = _trigger.DayOfWeek.ToString(),
                                    New = trigger.DayOfWeek.ToString()
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats a parameter list as one line of text for a ChangeLog value, with entries of the
        /// form Type:value joined by comma and space. A null or empty list gives the literal text
        /// null.
        /// </summary>
        private async Task<string> ActionListToString(IList<ActionParameter> lst, TzNameFromId tzNameFromId)
        {
            string str = "";
            if (lst.IsNullOrEmpty())
            {
                str = "null";
            }
            else
            {
                // Example: [TenantID "5", SiteCode ""] becomes TenantID: followed by the tenant's
                // name (or 5 if none is found), then ", SiteCode:empty".
                foreach (var act in lst)
                {
                    // The separator test works because every entry appends at least its Type:
                    // prefix, so str is non-empty from the second entry on.
                    if (!str.IsNullOrEmpty())
                    {
                        str += ", ";
                    }

                    str += act.ActionParameterType.ToString() + ":";
                    // Null and zero-length values are written as null and empty, which keeps the
                    // two cases apart in the audit text. Only real values go through
                    // ActionValueToText.
                    if (act.Value == null)
                    {
                        str += "null";
                    }
                    else if (act.Value.Length == 0)
                    {
                        str += "empty";
                    }
                    else
                    {
                        // Each value is awaited in turn, so entries that need the database are
                        // resolved one after another, in list order.
                        str += await ActionValueToText(act, lst, tzNameFromId);
                    }
                        
                }
            }
            return str;
        }

        /// <summary>
        /// Add automation action changes with old and updated values.
        /// </summary>
        /// <param name="action"></param>
        public async Task AddDeviceChangesLog(AutomationAction? action, DeviceNameFromUid deviceNameFromUid, TzNameFromId tzNameFromId, CommandTypeFromVal commandTypeFromVal)
        {
            // Logs nothing unless there is both a snapshot from the action Init overload and a new
            // action. Device, command type, command and extra parameters are then each checked.
            if (_action != null && action != null)
            {
                // Both device uids are turned into names through the awaited delegate, one call
                // per side.
                if (action.DeviceUid != _action.DeviceUid)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Device",
                        Old = await deviceNameFromUid(_action.DeviceUid),
                        New = await deviceNameFromUid(action.DeviceUid),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // A command type change is logged only when both sides resolve to a known type. A
                // change to or from Unknown adds no entry.
                if (action.GetCommandType() != _action.GetCommandType() && 
                    action.GetCommandType() != AutomationAction.CommandType.Unknown && 
                    _action.GetCommandType() != AutomationAction.CommandType.Unknown)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Command Type",
                        Old = commandTypeFromVal(_action.GetCommandType()),
                        New = commandTypeFromVal(action.GetCommandType()),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // The raw control command values are compared and logged as their ToString text.
                if (action.ControlCommand != _action.ControlCommand)
                {
                    ChangeLog log = new ChangeLog
                    {
                        Field = "Command",
                        Old = _action.ControlCommand.ToString(),
                        New = action.ControlCommand.ToString(),
                    };
                    _umsAuditInfo.ChangeLogs.Add(log);
                }

                // Extra parameters are compared only when the control command is unchanged. After
                // a command change, only the Command entry is written.
                if (action.ControlCommand == _action.ControlCommand)
                {
                    // Null options mean System.Text.Json defaults, which match property names
                    // case-sensitively.
                    JsonSerializerOptions? options = null;
                    var oldExtraParms = CreateParmList(_action.ExtraParameters, options);
                    var newExtraParms = CreateParmList(action.ExtraParameters, options);
                    // CreateParmList returns an empty list for missing text, but deserializing
                    // JSON that holds null yields null. This check skips the extras comparison in
                    // that case.
                    if (oldExtraParms != null && newExtraParms != null)
                    {
                        // Extras are logged only when every parameter type in the old list also
                        // appears in the new list. If the new list drops a type, no Extra entry is
                        // written at all. Types that appear only in the new list don't affect this
                        // test and are dropped by the join below.
                        if (oldExtraParms.ExceptBy(newExtraParms.Select(e => e.ActionParameterType), e => e.ActionParameterType).IsNullOrEmpty())
                        {
                            // Pairs old and new parameters by type and keeps the pairs whose Value
                            // strings differ. Example: old [TenantID "5", DeviceID "7"] and new
                            // [TenantID "5", DeviceID "9"] leave one pair, the DeviceID entries.
                            var exceptBy = oldExtraParms
                                .Join(newExtraParms,
                                    o => o.ActionParameterType,
                                    n => n.ActionParameterType,
                                    (o, n) => new { o, n })
                                .Where(a => a.o.Value != a.n.Value)
                                .Select(a => new { a.o, a.n })
                                .ToList();
                            // If every shared type kept its value, no Extra entry is added.
                            if (!exceptBy.IsNullOrEmpty())
                            {
                                // Splitting the pairs into two lists keeps Old and New in the same
                                // order. In the example, Old becomes DeviceID: with the name of
                                // device 7 and New the same with device 9.
                                var oldDiff = new List<ActionParameter>();
                                var newDiff = new List<ActionParameter>();
                                foreach (var ex in exceptBy)
                                {
                                    oldDiff.Add(ex.o);
                                    newDiff.Add(ex.n);
                                }

                                ChangeLog log = new ChangeLog
                                {
                                    Field = "Extra",
                                    Old = await ActionListToString(oldDiff, tzNameFromId),
                                    New = await ActionListToString(newDiff, tzNameFromId)
                                };
                                _umsAuditInfo.ChangeLogs.Add(log);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns one parameter value into readable text according to its type. Ids become names
        /// from the database or cache, numeric codes become enum or bool text, and dates become
        /// date text. An unhandled type, a lookup that finds nothing or only a deleted row, or an
        /// exception all fall through to the raw Value at the end.
        /// </summary>
        private async Task<string> ActionValueToText(ActionParameter act, IList<ActionParameter> parameters, TzNameFromId tzNameFromId)
        {
            // The empty catch swallows exceptions from parsing, the cache or the database. A
            // failed lookup therefore yields the raw value, and the audit entry is still written.
            try
            {
                switch (act.ActionParameterType)
                {
                    // Each database case opens its own context from
                    // quadavanServiceDbContext.CreateDbContext and disposes it when the using
                    // block ends. Tenants marked IsDeleted count as not found.
                    case ActionParameterType.TenantID:
                        int? tid = ControlHelper.ParseParameterNumber(act);
                        if (tid != null && tid.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                var site = await db.Tenants.FindAsync(tid.Value);
                                if (site != null && !site.IsDeleted)
                                {
                                    return site.Name;
                                }
                            }
                        }
                        break;

                    case ActionParameterType.CardFormatNumber:
                        int? nCFN = ControlHelper.ParseParameterNumber(act);
                        if (nCFN != null && nCFN.HasValue)
                        {
                            // Card format text comes from the CachedManager singleton instead of a
                            // database query. A cache miss falls through to the raw value.
                            var cfn = CachedManager.Instance.GetCardFormatInfo(nCFN.Value);
                            if (cfn != null)
                            {
                                return cfn.ResourceText;
                            }
                        }
                        break;

                    case ActionParameterType.SiteCode:
                        int? nSiteCode = ControlHelper.ParseParameterNumber(act);
                        if (nSiteCode != null && nSiteCode.HasValue)
                        {
                            // The site name is returned as the cache gives it, with no null check
                            // before returning.
                            return CachedManager.Instance.GetSiteName(nSiteCode.Value);
                        }
                        break;

                    case ActionParameterType.ScheduledCommandExecutionTime:
                    case ActionParameterType.ScheduledCommandExecutionTimeInRegionTimezone:
                        // Both scheduled-time types are shown with DateTime.ToString, which uses
                        // the current culture's format.
                        DateTime? dtSCET = ControlHelper.ParseParameterDateTime(act);
                        if (dtSCET != null && dtSCET.HasValue)
                        {
                            return dtSCET.Value.ToString();
                        }
                        break;

                    case ActionParameterType.OperatorId:
                        int? nOpId = ControlHelper.ParseParameterNumber(act);
                        if (nOpId != null && nOpId.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                // Operators resolve in two steps: the operator row supplies a
                                // UserId, and the user row supplies Surname and Name joined by a
                                // space. A deleted user falls through to the raw value.
                                var op = await db.Operators.FindAsync(nOpId.Value);
                                if (op != null)
                                {
                                    var user = await db.Users.FindAsync(op.UserId);
                                    if (user != null && !user.IsDeleted)
                                    {
                                        return user.Surname + " " + user.Name;
                                    }
                                }
                            }
                        }
                        break;

                    case ActionParameterType.FireAlarmImportantGroupId:
                        int? nImpgrpid = ControlHelper.ParseParameterNumber(act);
                        if (nImpgrpid != null && nImpgrpid.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                // This type is looked up in CardHolders and shown as LastName, a
                                // space, then FirstName.
                                var holder = await db.CardHolders.FindAsync(nImpgrpid.Value);
                                if (holder != null)
                                {
                                    return holder.LastName + " " + holder.FirstName;
                                }
                            }
                        }
                        break;

                    case ActionParameterType.SourceEventCode:
                    case ActionParameterType.DestinationCode:
                        int? intEve = ControlHelper.ParseParameterNumber(act);
                        if (intEve != null && intEve.HasValue)
                        {
                            // Casting an int to an enum always succeeds. A number with no named
                            // member prints as the number itself.
                            EventCode evtCode = (EventCode)intEve.Value;
                            return $"{evtCode}";
                        }
                        break;

                    case ActionParameterType.SourceDeviceType:
                        int? intDev = ControlHelper.ParseParameterNumber(act);
                        if (intDev != null && intDev.HasValue)
                        {
                            // Same rule as the event codes: an unnamed number prints as digits.
                            DeviceType deviceType = (DeviceType)intDev.Value;
                            return $"{deviceType}";
                        }
                        break;

                    case ActionParameterType.IsAlarmReset:
                        int? intIsAlarmReset = ControlHelper.ParseParameterNumber(act);
                        if (intIsAlarmReset != null && intIsAlarmReset.HasValue)
                        {
                            // Zero maps to False and any other number to True.
                            return intIsAlarmReset.Value == 0 ? false.ToString() : true.ToString();
                        }
                        break;                        

                    case ActionParameterType.DeviceID:
                        int? nDID = ControlHelper.ParseParameterNumber(act);
                        if (nDID != null && nDID.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                // Soft-deleted devices are skipped, so the raw id is shown for
                                // them.
                                var device = await db.Devices.FindAsync(nDID.Value);
                                if (device != null && !device.IsDeleted)
                                {
                                    return device.Name;
                                }
                            }
                        }
                        break;

                    case ActionParameterType.FreezeAppStartDate:
                    case ActionParameterType.FreezeAppEndDate:
                        DateTime? dtFreezeAppDate = ControlHelper.ParseParameterDateTime(act);
                        if (dtFreezeAppDate != null && dtFreezeAppDate.HasValue)
                        {
                            return dtFreezeAppDate.Value.ToString();
                        }
                        break;

                    case ActionParameterType.IntendedTimeZone:
                        int? nItz = ControlHelper.ParseParameterNumber(act);
                        if (nItz != null && nItz.HasValue)
                        {
                            // Time zone ids are named through the caller's delegate, the same one
                            // used for schedule triggers.
                            return tzNameFromId(nItz.Value);
                        }
                        break;

                    case ActionParameterType.LinkedOutputDeviceId:
                        int? nOutDid = ControlHelper.ParseParameterNumber(act);
                        if (nOutDid != null && nOutDid.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {
                                // Resolved exactly like DeviceID, from the same Devices table.
                                var device = await db.Devices.FindAsync(nOutDid.Value);
                                if (device != null && !device.IsDeleted)
                                {
                                    return device.Name;
                                }
                            }
                        }
                        break;

                    case ActionParameterType.SiteCodeRegionId:
                        int? nSrid = ControlHelper.ParseParameterNumber(act);
                        if (nSrid != null && nSrid.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {            
                                // Region ids become region names, and deleted regions fall through
                                // to the raw value.
                                var region = await db.Regions.FindAsync(nSrid.Value);
                                if (region != null && !region.IsDeleted)
                                {
                                    return region.Name;
                                }
                            }
                        }
                        break;


                    case ActionParameterType.CorrelateThisUserIds:
                        int? nCorr2UserId = ControlHelper.ParseParameterNumber(act);
                        if (nCorr2UserId != null && nCorr2UserId.HasValue)
                        {
                            using (var db = quadavanServiceDbContext.CreateDbContext())
                            {            
                                // The id is widened to long before lookup. EF Core's FindAsync
                                // throws when the value's type differs from the key property's
                                // type, and such a throw would end up in the catch below.
                                var user = await db.Users.FindAsync((long)nCorr2UserId.Value);
                                if (user != null && !user.IsDeleted)
                                {
                                    // This type is shown as the user's email address, not a name.
                                    return user.EmailAddress;
                                }
                            }
                        }
                        break;

                    case ActionParameterType.OnlyLowLimitWarningZone:
                        int? nLowLimitWarningZone = ControlHelper.ParseParameterNumber(act);
                        if (nLowLimitWarningZone != null && nLowLimitWarningZone.HasValue)
                        {
                            // Same mapping as IsAlarmReset: zero is False and anything else is
                            // True.
                            return nLowLimitWarningZone.Value == 0 ? false.ToString() : true.ToString();
                        }
                        break;


                }
            }
            catch (Exception) { }

            // Reached by every path that did not return above. It returns the raw Value, or empty
            // text when Value is null or empty.
            string strVal = string.Empty;
            if (!string.IsNullOrEmpty(act.Value))
            {
                strVal = act.Value;
            }
            return strVal;
        }

        /// <summary>
        /// Decodes the ExtraParameters JSON text into a parameter list. Null, empty text and the
        /// literal string null all give an empty list, so a missing parameter set compares as
        /// empty.
        /// </summary>
        private static IList<ActionParameter> CreateParmList(string extraParams, JsonSerializerOptions? options)
        {
            if (string.IsNullOrEmpty(extraParams) || extraParams == "null")
            {
                IList<ActionParameter> list = new List<ActionParameter>();
                return list;
            }
            else
            {
                // Any other text is parsed as a JSON array of ActionParameter. Parsing the JSON
                // literal null returns null, which the caller checks.
                var jsonList = JsonSerializer.Deserialize<IList<ActionParameter>>(extraParams, options);
                return jsonList;
            }
        }

        /// <summary>
        /// Supplied by the caller to turn a device uid into a display name. It is awaited once for
        /// each compared side.
        /// </summary>
        public delegate Task<string> DeviceNameFromUid(string uid);
        /// <summary>
        /// Maps a time zone id to its display name, both for schedule triggers and for
        /// IntendedTimeZone parameters.
        /// </summary>
        public delegate string TzNameFromId(int id);
        /// <summary>
        /// Maps a command type to the label stored in the Command Type entry.
        /// </summary>
        public delegate string CommandTypeFromVal(AutomationAction.CommandType cmd);
        #endregion
    }
}
