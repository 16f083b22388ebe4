/*
 * Runs automations: it loads the triggers of enabled automation devices, schedules time-based ones
 * with a single one-shot timer, and matches event-based ones against incoming events.
 * LoadAutomationTriggers replaces both trigger lists and then calls UpdateTimer, which finds the
 * earliest future trigger time and arms the timer with the current time as its state. When the
 * timer fires, OnTimer runs every time trigger that falls between that stored time and now, then
 * schedules the next tick. Both paths end in ExecOutputs, which sends each action of an automation
 * as a report request, a favourite's device commands, a region reset or a single device command.
 */
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.DeviceControls;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.AspNetCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal class AutomationActivityModule : ServiceModuleBase
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Event (non-time) triggers; null until the first load, which ProcessActivityEvent allows
        /// for by checking with IsNullOrEmpty.
        /// </summary>
        private List<AutomationTrigger> _triggersEvents = null;
        /// <summary>
        /// Time triggers; GetNextTimerTick walks this list without a null check, so UpdateTimer
        /// must only be reached after a load has set it, as LoadAutomationTriggers does.
        /// </summary>
        private List<AutomationTrigger> _triggersTime = null;
        /// <summary>
        /// One-shot timer; its state object is the UTC time at which it was armed, which OnTimer
        /// reads back as the start of the window to execute.
        /// </summary>
        private Timer _triggerTimer = null;
        private readonly IServiceResourceManager _serviceResourceManager;

        public AutomationActivityModule(Microsoft.Extensions.Logging.ILogger logger, IServiceResourceManager serviceResourceManager)
        {
            _logger = logger;
            _serviceResourceManager = serviceResourceManager;
        }

        /// <summary>
        /// Run activity module.
        /// </summary>
        public override async Task RunAsync()
        {
            // The trigger lists are materialised with ToListAsync, so they stay usable after this
            // context is disposed.
            using var db = quadavanServiceDbContext.CreateDbContext();
            await LoadAutomationTriggers(DateTime.UtcNow, db);
        }       

        /// <summary>
        /// Callers pass the candidate already converted to the trigger's local zone, so the day
        /// tested is the local day.
        /// </summary>
        private bool IsWeekend(DateTime t)
        {
            return t.DayOfWeek == DayOfWeek.Sunday || t.DayOfWeek == DayOfWeek.Saturday;
        }

        private bool IsWeekday(DateTime t)
        {
            return t.DayOfWeek != DayOfWeek.Sunday && t.DayOfWeek != DayOfWeek.Saturday;
        }

        /// <summary>
        /// ConvertTimeToUtc throws for a time inside a spring-forward gap, so that case is handled
        /// by hand; for example, in a zone with a base offset of +01:00, a skipped local 02:30
        /// becomes 01:30 UTC.
        /// </summary>
        private static DateTime LocalToUtc(DateTime localTime, TimeZoneInfo tzi)
        {
            // A local time skipped by a clock change is taken with the zone's standard offset.
            return tzi.IsInvalidTime(localTime) ? DateTime.SpecifyKind(localTime - tzi.BaseUtcOffset, DateTimeKind.Utc) : TimeZoneInfo.ConvertTimeToUtc(localTime, tzi);
        }

        /// <summary>
        /// Finds the first occurrence of the trigger at or after currentTime, starting from
        /// TriggerTime read as a wall-clock time in the trigger's zone and stepping by its repeat
        /// rule. It returns null when the rule has no days or no positive interval. For a trigger
        /// that does not repeat, it returns TriggerTime even if that is already past, so callers
        /// must compare the result against their own window.
        /// </summary>
        private DateTime? GetTriggerTime(DateTime currentTime, AutomationTrigger tr)
        {
            TimeZoneInfo tzi = TimeZoneInfo.Utc;
            // A LocationTz of zero means the trigger time is taken as UTC.
            if (tr.LocationTz != 0)
            {
                // Get specified time zone.
                var tz = _serviceResourceManager.GetSupportTimeZoneInfos().FirstOrDefault(e => e.Id == tr.LocationTz);
                if (tz == null)
                {
                    // Both callers catch this: UpdateTimer drops the timer, and OnTimer logs the
                    // failure.
                    throw new Exception($"Failed to find supported time zone {tr.LocationTz}");
                }
                tzi = TimeZoneInfo.FindSystemTimeZoneById(tz.TzInfoId);
            }

            // Check some input.
            if (tr.RepeatType == RepeatType.SpecificDaysOfWeek)
            {
                // A zero day mask yields no trigger time.
                if (tr.SpecificDaysOfWeek == 0)
                    return null;
            }
            if (tr.RepeatType == RepeatType.SpecificDaysOfMonth)
            {
                if (tr.SpecificDaysOfMonth == 0)
                    return null;
            }

            // Work on UTC complete date-time.
            DateTime utcTime = TimeZoneInfo.ConvertTimeToUtc(tr.TriggerTime, tzi);
            // Day, week and month steps are taken in local time, so the local clock time stays
            // the same across clock changes.
            DateTime localTime = tr.TriggerTime;
            // Keeps stepping while the candidate's local date breaks the day rule or the candidate
            // lies before currentTime. Example, Weekdays with TriggerTime Friday 08:00 and
            // currentTime Saturday noon: Friday is past, so it steps to Saturday (not a weekday),
            // then Sunday, then Monday 08:00, which passes both tests and is returned. Each call
            // starts again from the stored TriggerTime.
            while ((tr.RepeatType == RepeatType.Weekdays && !IsWeekday(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi))) ||
                   (tr.RepeatType == RepeatType.Weekend && !IsWeekend(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi))) ||
                   (tr.RepeatType == RepeatType.SpecificDaysOfWeek && !tr.CheckDayOfWeek(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi).DayOfWeek)) ||
                   (tr.RepeatType == RepeatType.SpecificDaysOfMonth && !tr.CheckDayOfMonth(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi).Day)) ||
                   (tr.RepeatType == RepeatType.FirstDayOfMonth && !tr.CheckFirstDayOfMonth(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi).Date)) ||
                   (tr.RepeatType == RepeatType.LastDayOfMonth && !tr.CheckLastDayOfMonth(TimeZoneInfo.ConvertTimeFromUtc(utcTime, tzi).Date)) ||
                   utcTime < currentTime)
            {
                switch (tr.RepeatType)
                {
                    case RepeatType.SpecificDaysOfWeek:
                    case RepeatType.Weekdays:
                    case RepeatType.Weekend:
                    case RepeatType.SpecificDaysOfMonth:
                    case RepeatType.FirstDayOfMonth:
                    case RepeatType.LastDayOfMonth:
                        // The day-filtered types all step one local day and let the loop condition
                        // reject days that don't match.
                        localTime = localTime.AddDays(1);
                        utcTime = LocalToUtc(localTime, tzi);
                        break;
                    case RepeatType.WeekWise:
                        localTime = localTime.AddDays(7);
                        utcTime = LocalToUtc(localTime, tzi);
                        break;
                    case RepeatType.Monthly:
                        // AddMonths clamps to the month's length, and the clamped value is carried
                        // forward: 31 January becomes 28 or 29 February, then 28 March.
                        localTime = localTime.AddMonths(1);
                        utcTime = LocalToUtc(localTime, tzi);
                        break;
                    case RepeatType.Recurring:
                        // An Interval of zero or below never moves utcTime forward, so such a
                        // trigger has no later run.
                        if (tr.Interval <= 0)
                            return null;
                        // Recurring steps in UTC minutes, so the gap between runs stays fixed in
                        // elapsed time across clock changes. Example: TriggerTime 09:00 UTC,
                        // Interval 15, currentTime 09:40 gives 09:15, 09:30 and then 09:45, which
                        // is returned.
                        utcTime = utcTime.AddMinutes(tr.Interval);
                        break;
                    default:
                        // A type that does not repeat has no later occurrence, so the past time is
                        // returned as it is.
                        return utcTime;
                }
            }
            return utcTime;
        }

        /// <summary>
        /// Selects the time triggers whose next occurrence at or after prevTime lies in the
        /// half-open window (prevTime, currentTime]. A time exactly equal to prevTime was already
        /// covered by the previous window's upper bound. Example: prevTime 10:00:00, currentTime
        /// 10:05:00.2 and a trigger at 10:05:00 selects that trigger.
        /// </summary>
        private List<AutomationTrigger> GetTimeTriggersToExecute(DateTime currentTime, DateTime prevTime)
        {
            var updatedTimers = new List<AutomationTrigger>();
            if (_triggersTime.IsNullOrEmpty()) return updatedTimers;

            foreach (var tr in _triggersTime)
            {
                var triggerTime = GetTriggerTime(prevTime, tr);
                if (triggerTime != null && triggerTime.Value > prevTime && triggerTime.Value <= currentTime)
                {
                    updatedTimers.Add(tr);
                }
            }
            return updatedTimers;
        }

        /// <summary>
        /// Returns the earliest trigger time strictly after currentTime across all time triggers,
        /// or null when none has a future occurrence. In that case UpdateTimer leaves no timer
        /// running.
        /// </summary>
        private DateTime? GetNextTimerTick(DateTime currentTime)
        {
            DateTime? nextTick = null;

            foreach (var tr in _triggersTime)
            {
                var triggerTime = GetTriggerTime(currentTime, tr);
                if (triggerTime != null && triggerTime.Value > currentTime)
                {
                    if (nextTick == null || (triggerTime != null && triggerTime.Value < nextTick.Value))
                    {
                        nextTick = triggerTime;
                    }
                }
            }
            return nextTick;
        }

        /// <summary>
        /// Automations are stored as rows in Devices, so the automation is looked up there by its
        /// id.
        /// </summary>
        private async Task<Device> GetAutomation(int id, quadavanDbContext db)
        {
            return await db.Devices.Where(d => d.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Replaces the timer with a new one that fires once after the gap to the next trigger, and
        /// passes currentTime so the next window starts where this one ends. Example: currentTime
        /// 10:00:00 and next tick 10:05:00 give a due time of 300000 ms. A period of zero means the
        /// callback runs once.
        /// </summary>
        private void UpdateTimer(DateTime currentTime)
        {
            try
            {
                var nextTick = GetNextTimerTick(currentTime);
                _triggerTimer?.Dispose();
                _triggerTimer = nextTick == null ? null : new Timer(OnTimer, currentTime, Convert.ToInt64((nextTick.Value - currentTime).TotalMilliseconds), 0);
            }
            catch (Exception ex)
            {
                // After any failure, no timer is left armed until the triggers are loaded again.
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                _logger.LogError($"Failed to update automation timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the triggers due in the window with one shared context. An automation that is
        /// missing or whose Enabled is null or false is skipped, so only Enabled == true runs.
        /// </summary>
        private async Task OnTimerHelper(DateTime currentTime, DateTime prevTime)
        {
            var triggers = GetTimeTriggersToExecute(currentTime, prevTime);
            if (triggers.IsNullOrEmpty()) return;

            using var db = quadavanServiceDbContext.CreateDbContext();
            foreach (var tr in triggers)
            {
                var aut = await GetAutomation(tr.AutomationId, db);
                if (aut != null)
                {
                    if (aut.Enabled != null && aut.Enabled != false)
                    {
                        await ExecOutputs(tr.AutomationId, currentTime, db);
                    }
                }
            }
        }

        /// <summary>
        /// async void: any exception thrown by OnTimerHelper is logged here, and UpdateTimer is
        /// still reached so the next tick is scheduled.
        /// </summary>
        private async void OnTimer(object o)
        {
            // The time is taken before the work runs, so the next window starts here and does not
            // depend on how long execution takes.
            var currentTime = DateTime.UtcNow;
            // A timer is only ever created with a DateTime state; without one nothing runs, but
            // the timer is still rescheduled.
            if (o is DateTime prevTime)
            {
                try
                {
                    await OnTimerHelper(currentTime, prevTime);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to run automation timer: {ex.Message}");
                }
            }
            UpdateTimer(currentTime);
        }
        
        /// <summary>
        /// Sends one favourite item as a device command. action.Id is a Devices row id, and tr is
        /// the automation, used only for the event text. A missing item or device does nothing.
        /// Each failure is logged inside, so the caller's loop continues with the next item; the
        /// result is always true.
        /// </summary>
        private async Task<bool> ExecuteDeviceAction(quadavanDbContext db, ActionItem action, DateTime currentTime, Device tr)
        {
            if (action != null)
            {
                var d = await db.Devices.Where(t => t.Id == action.Id).FirstOrDefaultAsync();
                if (d != null)
                {
                    try
                    {
                        var id = new DeviceCommandAction
                        {
                            DeviceUid = d.DeviceUid,
                            ControlCommand = action.CommandAction.ControlCommand,
                            ExtraParameters = action.CommandAction.ExtraParameters,
                        };

                        var msg = new DeviceActionMsg
                        {
                            TimeStamped = currentTime.Ticks,
                            ControllerId = UidHelper.GetControllerId(d.DeviceUid),
                            Actions = new List<DeviceCommandAction> { id }
                        };

                        // The operator event is raised before the command is sent, in the same
                        // try; if raising the event throws, the command is not sent.
                        await EventServiceClient.RaiseOperatorActionEventAsync(0, action.CommandAction.ControlCommand, d.DeviceUid, $"automation: {tr.Name}");

                        var _ = await PanelCommsServiceClient.DeviceActionRequestAsync(msg);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to execute trigger command {action.CommandAction.ControlCommand}: {ex.Message}");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs every action stored for the automation, in the order the query returns them, since
        /// it has no ordering. Report, Control and Region actions each have their own branch ending
        /// in continue. Any other type falls through to a single command for the target device.
        /// Nothing runs if the automation row is missing.
        /// </summary>
        private async Task ExecOutputs(int automationId, DateTime currentTime, quadavanDbContext db)
        {
            var device = await db.Devices.Where(t => t.Id == automationId).FirstOrDefaultAsync();
            if (device != null)
            {
                var actions = await db.AutomationActions.Where(t => t.AutomationId == automationId).ToListAsync();
                foreach (var action in actions)
                {
                    #region Handle report generation action.

                    if (action.GetCommandType() == AutomationAction.CommandType.Report)
                    {
                        try
                        {
                            // Per-action overrides for the report template are stored as a JSON
                            // list; empty means the template's own values are kept. A parse
                            // failure is caught by the outer catch and logged as a parameter
                            // error.
                            var parameters = action.ExtraParameters.IsNullOrEmpty() ? null : JsonSerializer.Deserialize<IList<ActionParameter>>(action.ExtraParameters);
                            // The report template id is carried as the device number in the
                            // action's uid; zero or below skips the report.
                            var reportId = UidHelper.GetDeviceNumber(action.DeviceUid);
                            if (reportId > 0)
                            {
                                try
                                {
                                    var reportTemplate = await AutomationActivityService.GetReportTemplateAsync(reportId, db);
                                    if (reportTemplate != null)
                                    {
                                        reportTemplate.Parameters = CombineParameters(reportTemplate.Parameters, parameters);
                                        // Added after the merge, so this entry is always present;
                                        // CombineParameters only replaces entries the template
                                        // already has, so an action parameter of this type could
                                        // not set it.
                                        reportTemplate.Parameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.ReportUsername, Value = "LordaVo System" });
                                        await EventServiceClient.RaiseOperatorActionEventAsync(0, action.ControlCommand, action.DeviceUid, $"automation: {device.Name}");
                                        reportTemplate.AutomationName = device.Name;
                                        await ReportServiceClient.GenerateReportAsync(reportTemplate);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError($"Failed to execute trigger command {action.ControlCommand}: {ex.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to parse trigger output extra parameters for command {action.ControlCommand}: {ex.Message}");
                        }
                        continue;
                    }
                    #endregion

                    #region Handle favourite action.
                    if (action.GetCommandType() == AutomationAction.CommandType.Control)
                    {
                        // A favourite's command list is the ConfigData of the first config row
                        // joined to the non-deleted device with the action's uid.
                        var deviceConfig = await db.Devices.Join(db.DeviceConfigs,
                                                                 d => d.Id,
                                                                 c => c.DeviceId,
                                                                 (d, c) => new { d, c })
                                                           .Where(h__TransparentIdentifier0 => h__TransparentIdentifier0.d.DeviceUid == action.DeviceUid && h__TransparentIdentifier0.d.IsDeleted == false)
                                                           .Select(h__TransparentIdentifier0 => h__TransparentIdentifier0.c)
                                                           .FirstOrDefaultAsync();
                        // A favourite with no config row or empty config is skipped without
                        // logging.
                        if (deviceConfig == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
                        {
                            continue;
                        }
                        FavouriteConfigDto favouriteConfig;
                        try
                        {
                            favouriteConfig = JsonSerializer.Deserialize<FavouriteConfigDto>(deviceConfig.ConfigData);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to parse favourite config for command {action.ControlCommand}: {ex.Message}");
                            continue;
                        }
                        if (favouriteConfig?.ActionItems == null) continue;
                        foreach (var t in favouriteConfig.ActionItems)
                        {
                            // Items run one after another, each awaited; a failure in one is
                            // logged inside ExecuteDeviceAction and does not stop the rest.
                            await ExecuteDeviceAction(db, t, currentTime, device);
                        }
                        continue;
                    }
                    #endregion

                    if (action.GetCommandType() == AutomationAction.CommandType.Region)
                    {
                        // Unlike the other branches, this call has no try, so a failure ends
                        // ExecOutputs and propagates to the caller, skipping the remaining
                        // actions.
                        await ProcessRegionAction(action, db, $"automation: {device.Name}");
                        continue;
                    }

                    // Plain command: the target must exist and not be deleted, or the action is
                    // skipped silently.
                    var deviceAction = await db.Devices.Where(d => d.DeviceUid == action.DeviceUid && d.IsDeleted == false).FirstOrDefaultAsync();
                    if (deviceAction == null) continue;
                    try
                    {
                        var id = new DeviceCommandAction
                        {
                            DeviceUid = action.DeviceUid,
                            ControlCommand = action.ControlCommand,
                            ExtraParameters = action.ExtraParameters.IsNullOrEmpty() ? null : JsonSerializer.Deserialize<IList<ActionParameter>>(action.ExtraParameters)
                        };

                        var msg = new DeviceActionMsg
                        {
                            TimeStamped = currentTime.Ticks,
                            ControllerId = UidHelper.GetControllerId(action.DeviceUid),
                            Actions = new List<DeviceCommandAction> { id }
                        };

                        await EventServiceClient.RaiseOperatorActionEventAsync(0, action.ControlCommand, action.DeviceUid, $"automation: {device.Name}");

                        await PanelCommsServiceClient.DeviceActionRequestAsync(msg);

                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to execute trigger command {action.ControlCommand}: {ex.Message}");
                    }
                }
            }
        }
        /// <summary>
        /// The region id is the device number in the action's uid. Only RESET_REGION does anything:
        /// it raises a DB_UPDATED event marked DELETED for the region and then deletes that
        /// region's vehicle-region activity rows. Any other command, or an unknown region, is a
        /// no-op.
        /// </summary>
        private async Task ProcessRegionAction(AutomationAction action, quadavanDbContext db, string extraInfo = null)
        {
            int regionId = UidHelper.GetDeviceNumber(action.DeviceUid);
            var region = await db.Regions.FirstOrDefaultAsync(x => x.Id == regionId);
            if (region != null)
            {
                // The uid for the event is rebuilt from the region id with controller 0 rather
                // than reusing the action's uid.
                var regionUid = UidHelper.BuildDeviceUid(DeviceType.Region, 0, regionId);

                if (action.ControlCommand == ControlCommand.RESET_REGION)
                {
                    var evt = new EventCosInfo
                    {
                        DeviceUid = regionUid,
                        ParentUid = region.Name,
                        RegionId = regionId,
                        OperatorId = 0,
                        TenantId = region.TenantId,
                        EventCode = EventCode.DB_UPDATED,
                        EventInfoData = new EventInfoData
                        {
                            ControllerInfo = DbActionType.DELETED.ToString(),
                            OtherInfo = extraInfo,
                        }
                    };
                    // The event is raised before the delete; if raising it throws, the rows are
                    // not deleted.
                    await EventServiceClient.RaiseOperatorDbEventAsync(evt);

                    //Clear occupancy
                    string sqlQ = "delete from [UmsCardholderActivity] where [RegionId] = @RegionId and [ActivityType] = @ActivityType";
                    // Values are passed as SqlParameters rather than formatted into the SQL text.
                    await db.Database.ExecuteSqlRawAsync(sqlQ,
                        new Microsoft.Data.SqlClient.SqlParameter("@RegionId", regionId),
                        new Microsoft.Data.SqlClient.SqlParameter("@ActivityType", (int)ActivityType.VehicleRegion));
                }
            }
        }

        /// <summary>
        /// Returns a new copy of the template list where each entry is replaced by an override of
        /// the same type. Example: template [A=1, B=2] with overrides [B=5, C=9] gives [A=1, B=5];
        /// C is dropped because the template lacks it. Two overrides with the same type make
        /// ToDictionary throw, and the report call logs this. The copy lets the caller add to the
        /// list without changing the input.
        /// </summary>
        private IList<ActionParameter> CombineParameters(IList<ActionParameter> parameters1, IList<ActionParameter> parameters2)
        {
            if (parameters2 == null) return parameters1.ToList();
            var updatedParametersDict = parameters2.ToDictionary(p => p.ActionParameterType);
            return parameters1.Select(p => updatedParametersDict.TryGetValue(p.ActionParameterType, out var updatedParameter) ? updatedParameter : p).ToList();
        }

        /// <summary>
        /// Both lists hold only triggers of enabled automation devices, split by whether
        /// TriggerType is Time. Each list is replaced as a whole, then the timer is re-armed from
        /// currentTime.
        /// </summary>
        private async Task LoadAutomationTriggers(DateTime currentTime, quadavanDbContext db)
        {
            _triggersEvents = await db.AutomationTriggers.Join(db.Devices,
                                                              trigger => trigger.AutomationId,
                                                              dev => dev.Id,
                                                              (trigger, dev) => new { trigger, dev })
                                                        .Where(h__TransparentIdentifier0 => (int)h__TransparentIdentifier0.dev.Type == (int)SupportedDeviceType.Automation && 
                                                                                            h__TransparentIdentifier0.dev.Enabled.HasValue && 
                                                                                            h__TransparentIdentifier0.dev.Enabled == true && 
                                                                                            h__TransparentIdentifier0.trigger.TriggerType != TriggerType.Time)
                                                        .Select(h__TransparentIdentifier0 => h__TransparentIdentifier0.trigger)
                                                        .ToListAsync();

            _triggersTime = await db.AutomationTriggers.Join(db.Devices,
                                                              trigger => trigger.AutomationId,
                                                              dev => dev.Id,
                                                              (trigger, dev) => new { trigger, dev })
                                                        .Where(h__TransparentIdentifier0 => (int)h__TransparentIdentifier0.dev.Type == (int)SupportedDeviceType.Automation && 
                                                                                            h__TransparentIdentifier0.dev.Enabled.HasValue && 
                                                                                            h__TransparentIdentifier0.dev.Enabled == true && 
                                                                                            h__TransparentIdentifier0.trigger.TriggerType == TriggerType.Time)
                                                        .Select(h__TransparentIdentifier0 => h__TransparentIdentifier0.trigger)
                                                        .ToListAsync();

            UpdateTimer(currentTime);
        }
        /// <summary>
        /// A DB_UPDATED event for the Automation or AlarmRelay address first reloads the triggers.
        /// The event is then matched against every event trigger, and each match runs its
        /// automation's outputs.
        /// </summary>
        public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
        {
            var currentTime = DateTime.UtcNow;

            bool needsUpdate = false;
            if (eventCosInfo.EventCode == EventCode.DB_UPDATED)
            {
                if (eventCosInfo.DeviceAddress == (int)SupportedDeviceType.Automation)
                {
                    needsUpdate = true;
                }
                if (eventCosInfo.DeviceAddress == (int)SupportedDeviceType.AlarmRelay)
                {
                    needsUpdate = true;
                }
                if (eventCosInfo.DeviceAddress == (int)SupportedDeviceType.Automation && eventCosInfo.EventInfoData.ControllerInfo == "Deleted")
                {
                    needsUpdate = true;
                }
            }

            // The context is only opened when a reload is needed or there are triggers to match.
            if (needsUpdate || !_triggersEvents.IsNullOrEmpty())
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                if (needsUpdate)
                {
                    // Reloading first means the event is matched against the updated triggers; the
                    // reload also re-arms the timer.
                    await LoadAutomationTriggers(currentTime, db);
                }

                if (!_triggersEvents.IsNullOrEmpty())
                {
                    foreach (var tr in _triggersEvents)
                    {
                        // A trigger matches any device when its DeviceUid is null, or when it is a
                        // controller-type access panel or IO module uid whose device number is 0.
                        bool anyDeviceUid = false;
                        if (tr.DeviceUid != null)
                        {
                            DeviceType type = UidHelper.GetDeviceType(tr.DeviceUid);
                            if (type == (DeviceType.AccessControlPanel | DeviceType.Controller) ||
                                type == (DeviceType.IoModule | DeviceType.Controller))
                            {
                                anyDeviceUid = UidHelper.GetDeviceNumber(tr.DeviceUid) == 0;
                            }
                        }
                        else
                        {
                            anyDeviceUid = true;
                        }

                        var condition = eventCosInfo.EventCode == tr.EventCode;
                        // Example: a trigger with event code E and a specific uid matches only
                        // events with code E from that uid; with a wildcard uid, any E event
                        // matches.
                        condition &= anyDeviceUid || eventCosInfo.DeviceUid == tr.DeviceUid;

                        if (eventCosInfo.EventCode == EventCode.CUSTOM_EVENT)
                        {
                            // Custom events also require the same DeviceAddress.
                            condition &= eventCosInfo.DeviceAddress == tr.DeviceAddress;
                        }
                        if (condition)
                        {
                            // ExecOutputs does not check Enabled here; the list only holds
                            // automations that were enabled at the last load.
                            await ExecOutputs(tr.AutomationId, currentTime, db);
                        }
                    }
                }
            }
        }
    }
}
