/*
 * Records audit change logs for edits to automations, their triggers and their actions. The caller
 * first calls the InitAutomationAudit overload for the kind of record. That overload stores the
 * record as the before-state and, when an id can be found, creates the shared _umsAuditInfo with
 * an event uid and an empty ChangeLogs list. The matching AddDeviceChangesLog overload is then
 * called with the edited record. It compares the two field by field and appends one ChangeLog for
 * each difference, with old and new values rendered as readable text. Device names, time zone
 * names and command type names come from delegates the caller passes in, while action parameter
 * values are resolved through database lookups, cached lookups or enum names.
 */
using System;
using Abp.Collections.Extensions;
using Abp.Extensions;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using static quadavan.ServiceCore.Shared.ControlHelper;

namespace quadavan.Auditing
{
    /// <summary>
    /// Holds one before-state of each kind at a time. Each Init overload replaces its own snapshot
    /// field and, when an id is found, the inherited _umsAuditInfo, so one instance audits one edit
    /// at a time.
    /// </summary>
    public class AutomationAuditHelper : AuditHelper
    {
        #region Automation

        /// <summary>
        /// Before-state automation stored by the Device overload of InitAutomationAudit. The Device
        /// overload of AddDeviceChangesLog does nothing while this is null.
        /// </summary>
        private Device _automation;
        /// <summary>
        /// Before-state trigger stored by the trigger overload of InitAutomationAudit. The trigger
        /// comparison does nothing while this is null.
        /// </summary>
        private AutomationTrigger _trigger;
        /// <summary>
        /// Before-state action stored by the action overload of InitAutomationAudit. The action
        /// comparison does nothing while this is null.
        /// </summary>
        private AutomationAction _action;

        public AutomationAuditHelper() : base()
        {
        }

        public void InitAutomationAudit(CreateOrEditAutomationDto input, Device automation, int operatorId,
            DbActionType actionType = DbActionType.Added)
        {
            _automation = automation;
            // When input is given, its Id decides alone. The entity's Id is consulted only when
            // input is null. If both are null, id is null.
            var id = input is not null ? input.Id : automation is not null ? automation.Id : (int?)null;
            // Without an id, _umsAuditInfo is not assigned here, so a later AddDeviceChangesLog
            // depends on it having been set.
            if (id.HasValue)
            {
                // The event uid is built from the Automation device type, a second argument of 0
                // and the record id.
                var uId = UidHelper.BuildDeviceUid(DeviceType.Automation, 0, id.Value);
                // DeviceName prefers the DTO name and falls back to the stored automation's name.
                // ChangeLogs starts empty for AddDeviceChangesLog to fill.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = input is not null ? input.Name : automation.Name,
                    EventUid = uId,
                    DeviceType = DeviceType.Automation,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                };
            }
        }

        /// <summary>
        /// Uses the same id rule as the automation overload. DeviceName is the caller-given
        /// ParentName rather than a field of the trigger, and OtherInfo is carried into the audit
        /// info.
        /// </summary>
        public void InitAutomationAudit(CreateOrEditAutomationTriggerDto input, AutomationTrigger trigger, int operatorId,
            string ParentName, DbActionType actionType = DbActionType.Added,string OtherInfo=null)
        {
            _trigger = trigger;
            var id = input is not null ? input.Id : trigger is not null ? trigger.Id : (int?)null;
            if (id.HasValue)
            {
                // The uid uses the AutomationTrigger device type, so trigger entries are keyed
                // apart from their parent automation.
                var uId = UidHelper.BuildDeviceUid(DeviceType.AutomationTrigger, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = ParentName,
                    EventUid = uId,
                    DeviceType = DeviceType.AutomationTrigger,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                    OtherInfo = OtherInfo
                };
            }
        }

        /// <summary>
        /// Mirrors the trigger overload for actions: same id rule, ParentName as DeviceName,
        /// OtherInfo copied, and an AutomationAction uid.
        /// </summary>
        public void InitAutomationAudit(CreateOrEditAutomationActionDto input, AutomationAction action, int operatorId,
            string ParentName,DbActionType actionType = DbActionType.Added, string OtherInfo = null)
        {
            _action = action;
            var id = input is not null ? input.Id : action is not null ? action.Id : (int?)null;
            if (id.HasValue)
            {
                var uId = UidHelper.BuildDeviceUid(DeviceType.AutomationAction, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = operatorId,
                    DeviceName = ParentName,
                    EventUid = uId,
                    DeviceType = DeviceType.AutomationAction,
                    DbActionType = actionType,
                    ChangeLogs = new List<ChangeLog>(),
                    OtherInfo = OtherInfo
                };
            }
        }

        /// <summary>
        /// Compares the automation stored at Init with the edited one and logs changes to Name,
        /// Description (under the label Note), region and Enabled. Passing excludeEnabled as true
        /// skips the Enabled check. Entries are only found between these two objects, and
        /// ChangeLogs must already exist from an Init call that found an id.
        /// </summary>
        public void AddDeviceChangesLog(Device automation,bool excludeEnabled=false)
        {
            if (_automation is not null && automation is not null)
            {
                if (automation.Name != _automation.Name)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Name",
                        Old = _automation.Name,
                        New = automation.Name
                    });
                if (automation.Description != _automation.Description)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Note",
                        Old = _automation.Description,
                        New = automation.Description
                    });
                // Region changes are logged as names from GetRegionName, not as raw ids.
                if (automation.RegionId != _automation.RegionId)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Region",
                        Old = GetRegionName(_automation.RegionId, null),
                        New = GetRegionName(automation.RegionId, null)
                    });
                // When excludeEnabled is true, an Enabled change is left out of the log even if
                // the flag differs.
                if(!excludeEnabled)
                    if (automation.Enabled != _automation.Enabled)
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                        {
                            Field = "Enabled",
                            Old = _automation.Enabled.ToString(),
                            New = automation.Enabled.ToString()
                        });
            }
        }

        /// <summary>
        /// Compares the stored trigger with the edited one. Operation Logic is always checked
        /// first. The type-specific fields are compared only when TriggerType is unchanged. Device
        /// names are awaited through deviceNameFromUid, and time zone names come from tzNameFromId.
        /// </summary>
        public async Task AddDeviceChangesLog(AutomationTrigger trigger, DeviceNameFromUid deviceNameFromUid, TzNameFromId tzNameFromId)
        {
            if (_trigger is not null && trigger is not null)
            {
                if (trigger.OperationLogic != _trigger.OperationLogic)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Operation Logic",
                        Old = _trigger.OperationLogic.ToString(),
                        New = trigger.OperationLogic.ToString()
                    });
                // A type change writes only the Type entry. Fields of two different trigger types
                // are not compared.
                if (trigger.TriggerType != _trigger.TriggerType)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Type",
                        Old = _trigger.TriggerType.ToString(),
                        New = trigger.TriggerType.ToString()
                    });
                }
                else
                {
                    // Event triggers compare the source device and the event code. Other triggers
                    // go to the Time branch below.
                    if (AutomationTrigger.IsEventTrigger(trigger.TriggerType))
                    {
                        if (trigger.DeviceUid != _trigger.DeviceUid)
                            _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                            {
                                Field = "Device",
                                Old = await deviceNameFromUid(_trigger.DeviceUid),
                                New = await deviceNameFromUid(trigger.DeviceUid)
                            });
                        // When the event code changes, only the Event entry is written.
                        // DeviceAddress is compared, under the label Macro, only when both sides
                        // keep Android_Control_Macro.
                        if (trigger.EventCode != _trigger.EventCode)
                        {
                            _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                            {
                                Field = "Event",
                                Old = _trigger.EventCode.ToString(),
                                New = trigger.EventCode.ToString()
                            });
                        }
                        else
                        {
                            if (trigger.EventCode == EventCode.Android_Control_Macro)
                            {
                                if (trigger.DeviceAddress != _trigger.DeviceAddress)
                                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                    {
                                        Field = "Macro",
                                        Old = _trigger.DeviceAddress.ToString(),
                                        New = trigger.DeviceAddress.ToString()
                                    });
                            }
                        }
                    }
                    else
                    {
                        // Triggers that are neither event triggers nor Time get no entries beyond
                        // Operation Logic and Type.
                        if (trigger.TriggerType == TriggerType.Time)
                        {
                            if (trigger.LocationTz != _trigger.LocationTz)
                                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                {
                                    Field = "Location",
                                    Old = tzNameFromId(_trigger.LocationTz),
                                    New = tzNameFromId(trigger.LocationTz)
                                });
                            // Both times are formatted with the same day/month/year 24-hour
                            // pattern through ApplyDateTimeFormatLocalTime, so Old and New read
                            // alike.
                            if (trigger.TriggerTime != _trigger.TriggerTime)
                                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                {
                                    Field = "Time",
                                    Old = ApplyDateTimeFormatLocalTime(_trigger.TriggerTime, "dd/MM/yyyy HH:mm:ss"),
                                    New = ApplyDateTimeFormatLocalTime(trigger.TriggerTime, "dd/MM/yyyy HH:mm:ss")
                                });
                            // The repeat-specific fields below are compared only when the repeat
                            // type is unchanged. A change of repeat type writes just the Repeat
                            // entry.
                            if (trigger.RepeatType != _trigger.RepeatType)
                                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                {
                                    Field = "Repeat",
                                    Old = _trigger.RepeatType.ToString(),
                                    New = trigger.RepeatType.ToString()
                                });
                            else
                            {
                                if (trigger.RepeatType == RepeatType.ExactInterval)
                                {
                                    if (trigger.Interval != _trigger.Interval)
                                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                        {
                                            Field = "Interval",
                                            Old = _trigger.Interval.ToString(),
                                            New = trigger.Interval.ToString()
                                        });
                                }
                                else if (trigger.RepeatType == RepeatType.SpecificDaysOfWeek)
                                {
                                    // Day selections are logged through the trigger's own ToString
                                    // helpers rather than raw values.
                                    if (trigger.SpecificDaysOfWeek != _trigger.SpecificDaysOfWeek)
                                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                        {
                                            Field = "SpecificDaysOfWeek",
                                            Old = _trigger.SpecificDaysOfWeekToString(),
                                            New = trigger.SpecificDaysOfWeekToString()
                                        });
                                }
                                else if (trigger.RepeatType == RepeatType.SpecificDaysOfMonth)
                                {
                                    if (trigger.SpecificDaysOfMonth != _trigger.SpecificDaysOfMonth)
                                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                        {
                                            Field = "SpecificDaysOfMonth",
                                            Old = _trigger.SpecificDaysOfMonthToString(),
                                            New = trigger.SpecificDaysOfMonthToString()
                                        });
                                }
                                else if (trigger.RepeatType == RepeatType.FirstDaysOfMonth)
                                {
                                    // First-days and last-days repeats both track DayOfWeek. The
                                    // entry is labelled with the repeat type it belongs to.
                                    if (trigger.DayOfWeek != _trigger.DayOfWeek)
                                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                        {
                                            Field = "FirstDaysOfMonth",
                                            Old = _trigger.DayOfWeek.ToString(),
                                            New = trigger.DayOfWeek.ToString()
                                        });
                                }
                                else if (trigger.RepeatType == RepeatType.LastDaysOfMonth)
                                {
                                    if (trigger.DayOfWeek != _trigger.DayOfWeek)
                                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                        {
                                            Field = "LastDaysOfMonth",
                                            Old = _trigger.DayOfWeek.ToString(),
                                            New = trigger.DayOfWeek.ToString()
                                        });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats a parameter list as comma-separated Type:value pairs. A null or empty list gives
        /// "null". A parameter with a null Value gives Type:null, and one with an empty Value gives
        /// Type:empty. Any other value is resolved by ActionValueToText. Example: a BooleanValue of
        /// "0" followed by a TimeZone of "5" gives "BooleanValue:False, TimeZone:" plus whatever
        /// tzNameFromId(5) returns.
        /// </summary>
        private async Task<string> ActionListToString(IList<ActionParameter> lst, TzNameFromId tzNameFromId)
        {
            var ret = "";
            if (lst.IsNullOrEmpty())
            {
                ret = "null";
            }
            else
            {
                foreach (var n in lst)
                {
                    // ret is empty only before the first item, because each item adds at least
                    // "Type:". So the separator lands between items and never at the start.
                    if (!ret.IsNullOrEmpty()) ret+= ", ";
                    ret += $"{n.ActionParameterType}:";
                    if (n.Value is null) ret += "null";
                    else
                    {
                        if (n.Value.Length == 0) ret += "empty";
                        else
                            ret += await ActionValueToText(n, lst, tzNameFromId);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Compares the stored action with the edited one for device, command type, command and
        /// extra parameters. Device names are awaited through deviceNameFromUid, and command type
        /// text comes from commandTypeFromVal.
        /// </summary>
        public async Task AddDeviceChangesLog(AutomationAction action, DeviceNameFromUid deviceNameFromUid, TzNameFromId tzNameFromId, CommandTypeFromVal commandTypeFromVal)
        {
            if (_action is not null && action is not null)
            {
                if (action.DeviceUid != _action.DeviceUid)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Device",
                        Old = await deviceNameFromUid(_action.DeviceUid),
                        New = await deviceNameFromUid(action.DeviceUid)
                    });
                // A command type change is logged only when neither side is the Message type. A
                // switch to or from Message writes no Command Type entry.
                if (action.GetCommandType() != _action.GetCommandType()
                    && action.GetCommandType() != AutomationAction.CommandType.Message
                    && _action.GetCommandType() != AutomationAction.CommandType.Message)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Command Type",
                        Old = commandTypeFromVal(_action.GetCommandType()),
                        New = commandTypeFromVal(action.GetCommandType())
                    });

                // Extra parameters are compared only when ControlCommand is unchanged. A command
                // change writes just the Command entry.
                if (action.ControlCommand != _action.ControlCommand)
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "Command",
                        Old = _action.ControlCommand.ToString(),
                        New = action.ControlCommand.ToString()
                    });
                else
                {
                    // Left null, so eob deserializes with the serializer's default options.
                    JsonSerializerOptions options = null;

                    // A missing, empty or "null" parameter string becomes an empty list, so an
                    // action without parameters compares as an empty list.
                    IList<ActionParameter> o = eob(_action.ExtraParameters, ref options);
                    IList<ActionParameter> n = eob(action.ExtraParameters, ref options);
                    // Guards against the deserializer returning null for either side. In that case
                    // no Extra entry is written.
                    if (o is not null && n is not null)
                    {
                        // Continues only when every parameter type in the old list also appears in
                        // the new list. A new list that only adds types still passes. A new list
                        // that drops an old type logs nothing.
                        if (o.ExceptBy(n.Select(e => e.ActionParameterType), e => e.ActionParameterType).IsNullOrEmpty())
                        {
                            // Pairs old and new parameters by ActionParameterType and keeps pairs
                            // whose Value strings differ. A type repeated on both sides pairs
                            // every old entry with every new one.
                            var diff = o.Join(n, o => o.ActionParameterType,
                                n => n.ActionParameterType, (o, n) => new { o, n })
                                .Where(a => a.o.Value != a.n.Value).Select(a => new { a.o, a.n }).ToList();
                            if (!diff.IsNullOrEmpty())
                            {
                                // Splits the pairs into two lists in the same order, so Old and
                                // New list the same types side by side. Example: old Site "3",
                                // FlagValue "1" and new Site "3", FlagValue "0" give Old
                                // "FlagValue:True" and New "FlagValue:False".
                                var oldDiff = new List<ActionParameter>();
                                var newDiff = new List<ActionParameter>();
                                foreach (var d in diff)
                                {
                                    oldDiff.Add(d.o);
                                    newDiff.Add(d.n);
                                }

                                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                {
                                    Field = "Extra",
                                    Old = await ActionListToString(oldDiff, tzNameFromId),
                                    New = await ActionListToString(newDiff, tzNameFromId),
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns one parameter's raw Value into display text according to its type. Ids are looked
        /// up in the database or the cache, codes become enum names, numeric flags become True or
        /// False, and time zones go through tzNameFromId. Each database case opens its own context,
        /// which is disposed when its block ends.
        /// </summary>
        private async Task<string> ActionValueToText(ActionParameter act, IList<ActionParameter> parameters,
            TzNameFromId tzNameFromId)
        {
            // Any exception from parsing or lookup is swallowed. A case that finds nothing breaks
            // out of the switch. Both paths end at the raw-value fallback below.
            try
            {
                switch (act.ActionParameterType)
                {
                    // A tenant name is returned only for a tenant found and not marked deleted.
                    case ActionParameterType.Tenent:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    var company = await db.Tenants.FindAsync(id.Value);
                                    if (company is not null && !company.IsDeleted) return company.Name;
                                }
                            }

                            break;
                        }

                    case ActionParameterType.CardFormat:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                // Card formats and site names come from the CachedManager
                                // singleton instead of a database context.
                                var cf = CachedManager.Instance.GetCardFormatInfo(id.Value);
                                if (cf is not null) return cf.ResourceText;
                            }

                            break;
                        }

                    case ActionParameterType.Site:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                // Whatever GetSiteName returns is used directly, with no raw-value
                                // fallback for this case.
                                return CachedManager.Instance.GetSiteName(id);
                            }

                            break;
                        }

                    case ActionParameterType.ShiftInSchedule:
                    case ActionParameterType.ShiftOutSchedule:
                    case ActionParameterType.StartDateTime:
                    case ActionParameterType.EndDateTime:
                        {
                            // Shift schedule parameters and start and end times are parsed, then
                            // shown with the parsed value's default ToString.
                            var dt = ParseParameterDateTime(act);
                            if (dt is not null)
                                return dt.Value.ToString();
                            break;
                        }

                    case ActionParameterType.Operator:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    // An operator is resolved through its UserId to the user and
                                    // shown as surname then name, unless that user is deleted.
                                    var ope = await db.Operators.FindAsync(id.Value);
                                    if (ope is not null)
                                    {
                                        var user = await db.Users.FindAsync(ope.UserId);
                                        if (user is not null && !user.IsDeleted)
                                            return user.Surname + " " + user.Name;
                                    }
                                }
                            }

                            break;
                        }

                    case ActionParameterType.CardHolder:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    var ch = await db.CardHolders.FindAsync(id.Value);
                                    // A card holder is shown as last name then first name.
                                    if (ch is not null) return ch.LastName + " " + ch.FirstName;
                                }
                            }

                            break;
                        }

                    case ActionParameterType.EventCodeValue:
                    case ActionParameterType.SourceEventCode:
                        {
                            var n = ParseParameterNumber(act);
                            if (n is not null)
                            {
                                // The number is cast to EventCode. A number with no named member
                                // prints as the number itself.
                                return $"{(EventCode)n.Value}";
                            }

                            break;
                        }

                    case ActionParameterType.DeviceType:
                        {
                            var n = ParseParameterNumber(act);
                            if (n is not null)
                            {
                                // The number is cast to DeviceType and printed by name, or as the
                                // number when no member matches.
                                return $"{(DeviceType)n.Value}";
                            }

                            break;
                        }

                    case ActionParameterType.BooleanValue:
                        {
                            var v = ParseParameterNumber(act);
                            if (v is not null)
                            {
                                // Any nonzero number gives True and zero gives False. For example,
                                // a parsed 2 shows True.
                                return (v.Value != 0) ? true.ToString() : false.ToString();
                            }

                            break;
                        }

                    case ActionParameterType.SwipeFlag:
                    case ActionParameterType.FlagValue:
                        {
                            var v = ParseParameterNumber(act);
                            if (v is not null)
                            {
                                return (v.Value != 0) ? true.ToString() : false.ToString();
                            }

                            break;
                        }

                    case ActionParameterType.DeviceId:
                    case ActionParameterType.DeviceUid:
                        {
                            // DeviceId and DeviceUid are both parsed as numbers and used as a
                            // Devices key. A deleted or missing device falls back to the raw
                            // value.
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    var dev = await db.Devices.FindAsync(id.Value);
                                    if (dev is not null && !dev.IsDeleted)
                                        return dev.Name;
                                }
                            }

                            break;
                        }

                    case ActionParameterType.RegionId:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    var reg = await db.Regions.FindAsync(id.Value);
                                    // A region name is returned only for a region found and not
                                    // marked deleted.
                                    if (reg is not null && !reg.IsDeleted)
                                        return reg.Name;
                                }
                            }

                            break;
                        }

                    case ActionParameterType.UserId:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                using var db = quadavanServiceDbContext.CreateDbContext();
                                {
                                    // Users are keyed by long, so the parsed id is widened before
                                    // FindAsync. The user's email address is what is shown.
                                    var user = await db.Users.FindAsync((long)id.Value);
                                    if (user is not null && !user.IsDeleted)
                                        return user.EmailAddress;
                                }
                            }

                            break;
                        }

                    case ActionParameterType.TimeZone:
                        {
                            var id = ParseParameterNumber(act);
                            if (id is not null)
                            {
                                // The time zone name comes from the caller's delegate rather than
                                // a local lookup.
                                return tzNameFromId(id.Value);
                            }

                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // ignored
            }

            // Fallback: the raw Value, or an empty string when Value is null or empty.
            // ActionListToString only calls this for non-empty values, so there the raw text is
            // what appears.
            var retVal = string.Empty;
            if (!string.IsNullOrEmpty(act.Value))
            {
                retVal = act.Value;
            }

            return retVal;
        }

        /// <summary>
        /// Deserializes an ExtraParameters JSON string into a parameter list. Null, empty or the
        /// literal text "null" give a new empty list instead. Malformed JSON makes the serializer
        /// throw, and the exception reaches the action comparison.
        /// </summary>
        static IList<ActionParameter> eob(string extraParams, ref JsonSerializerOptions options)
        {
            IList<ActionParameter> act;
            if (!string.IsNullOrEmpty(extraParams) && extraParams != "null")
            {
                act = JsonSerializer.Deserialize<IList<ActionParameter>>(extraParams, options);
            }
            else
            {
                act = new List<ActionParameter>();
            }

            return act;
        }

        /// <summary>
        /// Async lookup from a device uid to its display name. The caller supplies it for the
        /// Device entries of triggers and actions.
        /// </summary>
        public delegate Task<string> DeviceNameFromUid(string uid);

        /// <summary>
        /// Maps a time zone id to a display name. It is used for trigger locations and for TimeZone
        /// action parameters.
        /// </summary>
        public delegate string TzNameFromId(int id);

        /// <summary>
        /// Maps a command type to the display text written in the Command Type entry.
        /// </summary>
        public delegate string CommandTypeFromVal(AutomationAction.CommandType cmd);

        #endregion
    }
}
