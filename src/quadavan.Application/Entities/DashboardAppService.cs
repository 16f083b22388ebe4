/*
 * Serves the signed-in user's dashboard. It reads the user's widget layout from the dashboard
 * customization service, fills each widget's count by joining device status rows to devices, and
 * stores per-widget parameters and operator preferences. Widget parameters are kept in the device
 * repository as DashboardWidget rows keyed by user id (ParentId), widget id (Name) and instance id
 * (Address), with the parameter list serialized as JSON in Identity. GetDashboardSummary reads the
 * Region parameter from these rows before choosing a count query. SetWidgetParamters writes those
 * rows, GetWidgetParameters reads them back, and DeleteWidget removes them along with the layout
 * entry.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Configuration;
using quadavan.Configuration;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.IdentityFramework;
using Abp.Linq.Extensions;
using Abp.Runtime.Session;
using Abp.UI;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public class DashboardAppService : LordavoAppServiceBase, IDashboardAppService
    {
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<Operator> _operatorRepository;
        private readonly DashboardCustomization.IDashboardCustomizationAppService _dashboardCustomizationAppService;
        /// <summary>
        /// Holds both real devices and the per-user DashboardWidget rows, so every widget lookup
        /// must filter on Type == DashboardWidget and on ParentId to avoid matching ordinary
        /// devices or other users' widgets.
        /// </summary>
        private readonly IRepository<Device> _deviceRepository;
        /// <summary>
        /// One helper per service instance, built in the constructor rather than injected;
        /// SetOperatorSettings initialises it, adds change logs to it and then sends them.
        /// </summary>
        private readonly Auditing.UserAuditHelper _userAuditHelper;

        public DashboardAppService(
            IRepository<DeviceStatus> deviceStatusRepository,
            IServiceResourceManager serviceResourceManager,
            IServicePermissionManager servicePermissionManager,
            IRepository<Operator> operatorMapRepository,
            Abp.Localization.ILocalizationManager localizationManager,
            DashboardCustomization.IDashboardCustomizationAppService dashboardCustomizationAppService,
            IRepository<Device> deviceRepository)
        {
            _deviceStatusRepository = deviceStatusRepository;
            _operatorRepository = operatorMapRepository;
            _dashboardCustomizationAppService = dashboardCustomizationAppService;
            _deviceRepository = deviceRepository;
            _serviceResourceManager = serviceResourceManager;
            _servicePermissionManager = servicePermissionManager;
            // The audit helper only needs the localization manager, so it is constructed here
            // instead of being resolved from the container.
            _userAuditHelper = new Auditing.UserAuditHelper(localizationManager);
        }

        /// <summary>
        /// Gets dashboard total tile summary
        /// </summary>
        /// <returns></returns>
        public async Task<DashboardSummaryDto> GetDashboardSummary(string widgetName)
        {
            try
            {
                // Builds one WidgetSummary per matching widget on every page of the user's layout;
                // counts are filled in below.
                var list = await InitialiseDashboardSummery(widgetName);

                var user = GetCurrentUser().Id;
                // Loads all of this user's saved widget parameter rows once, so the loop below
                // does in-memory lookups instead of one query per widget.
                var widgetList = await _deviceRepository.GetAll()
                                    .Where(param => param.Type == DeviceType.DashboardWidget && param.ParentId == user)
                                    .ToListAsync();
                foreach (var widget in list.WidgetSummaryItems)
                {
                    // An instance id of 0 also matches a row with a null Address, so a widget
                    // saved without an instance is still found; for example, InstanceId 3 matches
                    // only Address 3. Find returns the first match.
                    var widgetItem = widgetList.Find(x => x.Name == widget.WidgetName && ((x.Address == null && widget.InstanceId == 0) || x.Address == widget.InstanceId));
                    // Widgets with no saved parameters keep their default RegionId, which sends
                    // the count queries down their unfiltered branch.
                    if (widgetItem != null)
                    {
                        var parameters =
                            JsonSerializer.Deserialize<IList<ActionParameter>>(widgetItem.Identity);
                        // Only the Region parameter is used from the stored list; the other
                        // parameters are ignored here.
                        widget.RegionId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Region);
                    }

                    // Each handler writes its count straight into the widget object, so the
                    // returned DTO is complete after the loop. Widget names without a case keep
                    // their default counts.
                    switch (widget.WidgetName)
                    {
                        case "Widgets_ControllerStatus":
                            await GetControllerStatusSummary(widget);
                            break;

                        case "Widgets_DoorUnlocked":
                            await GetDoorUnlockedSummary(widget);
                            break;

                        case "Widgets_AreaAccessed":
                            await GetAreaAccessedSummary(widget);
                            break;

                        case "Widgets_InputTestFailed":
                            await GetInputTestFailedSummary(widget);
                            break;

                        case "Widgets_DeviceFault":
                            await GetDeviceFaultSummary(widget);
                            break;
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                // Any failure in loading the layout, deserializing parameters or running a query
                // is turned into a user-facing error with code 1004, and the original message is
                // passed as details.
                throw new UserFriendlyException(1004, L("RequestDataFailed"), ex.Message);
            }
        }

        /// <summary>
        /// Gets Controller Status Dashboard Widget summary data.
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        private async Task GetControllerStatusSummary(WidgetSummary widget)
        {
            // Every count query below uses the same region predicate. When the widget has a
            // RegionId, a device counts only if its own RegionId is in this filter. Without a
            // RegionId, a device counts if the filter is null, the device has no region, or its
            // region is in the filter.
            var regionIdsFilter = await GetRegionIdsFilterAsync(widget.RegionId);

            //Controller Status
            widget.Count = _deviceRepository.GetAll()
                .Where(x => x.Type == DeviceType.Controller
                && ((widget.RegionId != null && x.RegionId != null && regionIdsFilter != null && regionIdsFilter.Contains(x.RegionId.Value)) //group by region
                || (widget.RegionId == null && (regionIdsFilter == null || x.RegionId == null || regionIdsFilter.Contains(x.RegionId.Value))))) // widget level
                .Count();

            // Counts status rows with event code 2 joined to controllers. A device is matched to
            // its status rows through StatusUid == DeviceUid. Rows are counted, not distinct
            // devices.
            widget.OnlineCount = _deviceStatusRepository.GetAll()
                .Join(_deviceRepository.GetAll(),
                    stat => stat.StatusUid, dev => dev.DeviceUid,
                    (stat, dev) => new
                    {
                        stat,
                        dev
                    }).Where(x => x.stat.EventCode == 2
                && x.dev.Type == DeviceType.Controller
                && ((widget.RegionId != null && x.dev.RegionId != null && regionIdsFilter.Contains(x.dev.RegionId.Value)) //group by region
                || (widget.RegionId == null && (regionIdsFilter == null || x.dev.RegionId == null || regionIdsFilter.Contains(x.dev.RegionId.Value))))) // widget level
                .Select(x =>
                        x.stat.Id).Count();
        }

        /// <summary>
        /// Gets Door Unlocked Dashboard Widget summary data.
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        private async Task GetDoorUnlockedSummary(WidgetSummary widget)
        {
            var regionIdsFilter = await GetRegionIdsFilterAsync(widget.RegionId);

            // Counts distinct StatusUid values among rows with event code 82 or 84, so a device
            // with both codes counts once. No device-type filter applies here, unlike the other
            // widgets.
            widget.Count = _deviceStatusRepository.GetAll()
                .Join(_deviceRepository.GetAll(),
                    stat => stat.StatusUid, dev => dev.DeviceUid,
                    (stat, dev) => new
                    {
                        stat,
                        dev
                    }).Where(x => (x.stat.EventCode == 82
                || x.stat.EventCode == 84)
                && ((widget.RegionId != null && x.dev.RegionId != null && regionIdsFilter.Contains(x.dev.RegionId.Value)) //group by region
                || (widget.RegionId == null && (regionIdsFilter == null || x.dev.RegionId == null || regionIdsFilter.Contains(x.dev.RegionId.Value))))) // widget level
                .OrderBy(x => x.stat.StatusUid)
                .Select(x =>
                        x.stat.StatusUid).Distinct().Count();
        }

        /// <summary>
        /// Gets Area Accessed Dashboard Widget summary data.
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        private async Task GetAreaAccessedSummary(WidgetSummary widget)
        {
            var regionIdsFilter = await GetRegionIdsFilterAsync(widget.RegionId);

            // Counts status rows with event code 6 that belong to Zone devices. Each matching row
            // adds one, so one zone with two such rows adds 2.
            widget.Count = _deviceStatusRepository.GetAll()
                .Join(_deviceRepository.GetAll(),
                    stat => stat.StatusUid, dev => dev.DeviceUid,
                    (stat, dev) => new
                    {
                        stat,
                        dev
                    }).Where(x => x.stat.EventCode == 6
                && x.dev.Type == DeviceType.Zone
                && ((widget.RegionId != null && x.dev.RegionId != null && regionIdsFilter.Contains(x.dev.RegionId.Value)) //group by region
                || (widget.RegionId == null && (regionIdsFilter == null || x.dev.RegionId == null || regionIdsFilter.Contains(x.dev.RegionId.Value))))) // widget level
                .Select(x =>
                        x.stat.Id).Count();
        }

        /// <summary>
        /// Gets Input Test Failed Dashboard Widget summary data.
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        private async Task GetInputTestFailedSummary(WidgetSummary widget)
        {
            var regionIdsFilter = await GetRegionIdsFilterAsync(widget.RegionId);

            // Counts status rows with event code 171 that belong to ControllerInput devices and
            // pass the region predicate.
            var count = _deviceStatusRepository.GetAll()
                .Join(_deviceRepository.GetAll(),
                    stat => stat.StatusUid, dev => dev.DeviceUid,
                    (stat, dev) => new
                    {
                        stat,
                        dev
                    }).Where(x =>
                    x.stat.EventCode == 171
                    && x.dev.Type == DeviceType.ControllerInput
                    && ((widget.RegionId != null && x.dev.RegionId != null && regionIdsFilter.Contains(x.dev.RegionId.Value)) //group by region
                    || (widget.RegionId == null && (regionIdsFilter == null || x.dev.RegionId == null || regionIdsFilter.Contains(x.dev.RegionId.Value))))) // widget level
                .Select(x =>
                        x.stat.Id).Count();
            widget.Count = count;
        }


        /// <summary>
        /// Gets Device Fault Dashboard Widget summary data.
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        private async Task GetDeviceFaultSummary(WidgetSummary widget)
        {
            var regionIdsFilter = await GetRegionIdsFilterAsync(widget.RegionId);

            // A local list that EF Core translates into an IN clause, so the status filter runs in
            // the database.
            var faultEventCodes = new List<int>
            {
                1,
                9,
                51,
                26,
                22,
                30,
                45
            };

            // Distinct StatusUid makes each device count once, however many of the listed codes it
            // has. For example, a device with rows for codes 1 and 9 adds 1. Enclosure and Region
            // devices are left out.
            var count = _deviceStatusRepository.GetAll()
                .Join(_deviceRepository.GetAll(),
                    stat => stat.StatusUid, dev => dev.DeviceUid,
                    (stat, dev) => new
                    {
                        stat,
                        dev
                    })
                .Where(x => faultEventCodes.Contains(x.stat.EventCode)
                    && x.dev.Type != DeviceType.Enclosure && x.dev.Type != DeviceType.Region
                    && ((widget.RegionId != null && x.dev.RegionId != null && regionIdsFilter.Contains(x.dev.RegionId.Value)) //group by region
                    || (widget.RegionId == null && (regionIdsFilter == null || x.dev.RegionId == null || regionIdsFilter.Contains(x.dev.RegionId.Value))))) // widget level
                .Select(x =>
                        x.stat.StatusUid).Distinct().Count();

            widget.Count = count;
        }



        /// <summary>
        /// Gets widgets for summery tile
        /// </summary>
        /// <returns></returns>
        private async Task<DashboardSummaryDto> InitialiseDashboardSummery(string widgetName)
        {
            // Starts with an empty list, so a layout with no pages or widgets yields a summary
            // with no items.
            var output = new DashboardSummaryDto { WidgetSummaryItems = [] };
            // The dashboard name and application are fixed, so only this one layout of the user's
            // is read.
            var getUsersDashboards = await _dashboardCustomizationAppService.GetUserDashboard(new DashboardCustomization.Dto.GetDashboardInput
            {
                DashboardName = "QuadavanDashboard",
                Application = "Angular",
            });

            foreach (var page in getUsersDashboards.Pages)
            {
                foreach (var widget in page.Widgets)
                {
                    // A null or empty widgetName selects every widget. Otherwise only widgets
                    // whose WidgetId equals it are kept, and a widget placed on several pages or
                    // instances is added once per occurrence.
                    if (string.IsNullOrEmpty(widgetName) || widgetName == widget.WidgetId)
                    {
                        output.WidgetSummaryItems.Add(new WidgetSummary()
                        {
                            WidgetName = widget.WidgetId,
                            InstanceId = widget.InstanceId
                        });
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Saves the parameters of a dashboard widget for the current user
        /// </summary>
        /// <returns></returns>
        public async Task SetWidgetParamters(WidgetParamsDto widgetParamsInputDto)
        {
            // The Instance parameter gives the widget instance the values belong to. It is matched
            // against Address, just as GetDashboardSummary does.
            var instanceId = ControlHelper.ParseParameterNumber(widgetParamsInputDto.Parameters, ActionParameterType.Instance);
            // Uses the same key as GetWidgetParameters and DeleteWidget: the current user as
            // ParentId, the instance as Address (0 also matching null), and the widget name.
            var device = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.DashboardWidget 
                    && GetCurrentUser().Id == x.ParentId
                    && ((x.Address == null && instanceId == 0) || x.Address == instanceId) 
                    && x.Name == widgetParamsInputDto.WidgetName);
            if (device == null)
            {
                // The first save for this user, widget and instance creates a new DashboardWidget
                // row. ParentId is an int, so the user id is cast.
                var newWidgetItem = new Device
                {
                    ParentId = (int)GetCurrentUser().Id,
                    Type = DeviceType.DashboardWidget,
                    Name = widgetParamsInputDto.WidgetName,
                    Address = instanceId,
                    Identity = JsonSerializer.Serialize(widgetParamsInputDto.Parameters) // Widget identity with its parameters to identify it when updating
                };
                await _deviceRepository.InsertAndGetIdAsync(newWidgetItem);
            }
            else
            {
                // The tracked entity is changed in place with no explicit update call. Persisting
                // it relies on the unit of work that wraps application service methods.
                device.Identity = JsonSerializer.Serialize(widgetParamsInputDto.Parameters);
            }

            // Sends a status-change notification with a DashboardWidget device uid after every
            // save, whether a row was inserted or updated.
            await NotificationServiceClient.NotifyStatusChangedAsync(new StatusInfoMsg
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.DashboardWidget, 0, 1),
            });
        }

        /// <summary>
        /// Returns the current user's operator preferences together with the user's authentication
        /// source.
        /// </summary>
        public async Task<OperatorSetttingsDto> GetOperatorSettings()
        {
            var user = GetCurrentUser().Id;
            // Either fetch existing settings.
            var query = from oper in _operatorRepository.GetAll()
                        join user1 in UserManager.Users on oper.UserId equals user1.Id
                        where oper.UserId == user
                        select new OperatorSetttingsDto
                        {
                            // The inner join with Users means an operator row whose user record is
                            // missing yields no result, just as no operator row does.
                            HideQuickStartGuide = oper.HideQuickStartGuide,
                            AlarmSoundPreference = oper.AlarmSoundPreference,
                            AlarmSnoozeTimeout = oper.AlarmSnoozeTimeout,
                            DisableOverrideAlarm = oper.DisableOverrideAlarm,
                            DefaultMapId = oper.DefaultMapId,
                            AuthenticationSource = user1.AuthenticationSource
                        };

            var output = await query.FirstOrDefaultAsync();
            // Users without stored settings get a default DTO instead of null.
            var settings = output ?? new OperatorSetttingsDto();
            // The tenant-wide view-PIN permission is always set from tenant settings, whether or
            // not the user has an operator row.
            settings.SystemAllowViewPin = await SettingManager.GetSettingValueForTenantAsync<bool>(AppSettings.TenantManagement.AllowViewPin, AbpSession.GetTenantId());
            return settings;
        }

        /// <summary>
        /// Get all sounds with description of the app for Alerts settings in user management.
        /// </summary>
        public List<AlarmSound> GetAllAlarmSounds()
        {
            // Lists every AlarmSound value in the order Enum.GetValues returns, which is by
            // underlying value.
            return new List<AlarmSound>(Enum.GetValues(typeof(AlarmSound)) as AlarmSound[]);
        }

        public async Task SetOperatorSettings(OperatorSetttingsDto input)
        {
            // Either fetch existing settings.
            var user = GetCurrentUser().Id;
            // The user entity is loaded so the audit helper can record whose settings changed. The
            // acting user id comes from the session.
            var util = await GetCurrentUserAsync();
            _userAuditHelper.InitUserAudit(util, (int)AbpSession.UserId.Value, DbActionType.Modified);
            var output = await _operatorRepository.GetAll().Where(oper => oper.UserId == user).FirstOrDefaultAsync();
            if (output != null)
            {
                // The change log is built before the fields are overwritten, so it compares the
                // stored values against the input.
                _userAuditHelper.AddOperatorSettingsChangesLog(output, input); //Logs the changes made in operatorsettings and updates auditlog table
                output.HideQuickStartGuide = input.HideQuickStartGuide;
                output.AlarmSoundPreference = input.AlarmSoundPreference;
                // The snooze timeout is capped at MaxAlarmSnoozeTimeout, so any larger input
                // stores the maximum. Smaller and negative values pass through unchanged.
                output.AlarmSnoozeTimeout = Math.Min(input.AlarmSnoozeTimeout,quadavanConsts.MaxAlarmSnoozeTimeout);
                output.DefaultMapId = input.DefaultMapId;
            }
            else
            {
                // Inserts a new row when the user has none. The external API, email and
                // override-alarm flags start false.
                await _operatorRepository.InsertAsync(new Operator
                {
                    UserId = user,
                    HideQuickStartGuide = input.HideQuickStartGuide,
                    AlarmSoundPreference = input.AlarmSoundPreference,
                    AlarmSnoozeTimeout = Math.Min(input.AlarmSnoozeTimeout, quadavanConsts.MaxAlarmSnoozeTimeout),
                    DefaultMapId = input.DefaultMapId,
                    IsExternalAPI=false,
                    EmailOnEvent=false,
                    DisableOverrideAlarm=false,
                });
                //Initialize operator settings log table
                output = new Operator
                {
                    UserId = user,
                    HideQuickStartGuide = false,
                    AlarmSoundPreference = 0,
                    AlarmSnoozeTimeout = 10,
                };
                _userAuditHelper.AddOperatorSettingsChangesLog(output, input); //Logs the changes made in operatorsettings and updates auditlog table                                                                               
            }
            // An audit log is sent only when at least one change was recorded, so saving identical
            // values sends nothing.
            if (_userAuditHelper.GetUmsAuditInfo().ChangeLogs.Count > 0){
               await _userAuditHelper.SendAuditLog();
            }
        }

        /// <summary>
        /// Get  Max Alarm Snooze TimeOut.
        /// </summary>
        public int GetMaxAlarmSnoozeTimeout()
        {
            // The same cap that SetOperatorSettings applies to the snooze timeout, so the client
            // can limit its input to match.
            return quadavanConsts.MaxAlarmSnoozeTimeout;
        }

        /// <summary>
        /// Gets the saved parameters of a dashboard widget.
        /// </summary>
        /// <param name="input"></param>
        [HttpPost]
        public async Task<WidgetParamsDto> GetWidgetParameters(GetWidgeInput input)
        {
            var output = new WidgetParamsDto();
            // The name is echoed even when no parameters are stored, so callers always get the
            // widget they asked for.
            output.WidgetName = input.WidgetName;

            // The key matches SetWidgetParamters: an InstanceId of 0 finds a row whose Address is
            // null or 0.
            var device = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.DashboardWidget
                    && GetCurrentUser().Id == x.ParentId
                    && (x.Address == null && input.InstanceId == 0 || x.Address == input.InstanceId)
                    && x.Name == input.WidgetName);

            // With no row or an empty Identity, Parameters keeps its default value and no JSON
            // parsing is tried.
            if (device != null && !device.Identity.IsNullOrEmpty())
            {
                output.Parameters = JsonSerializer.Deserialize<IList<ActionParameter>>(device.Identity);
            }

            return output;
        }

        public async Task<ApiResponse> DeleteWidget(string widgetId, int instanceId, string widgetName, string pageName)
        {
            // The widget is removed from the layout first, so it leaves the dashboard even if no
            // parameter row exists.
            await _dashboardCustomizationAppService.RemoveWidget(instanceId, widgetId);

            // The parameter row is looked up by widgetId, the same value GetDashboardSummary uses
            // as the widget name. widgetName is only used in the audit text.
            var widget = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.DashboardWidget
                    && GetCurrentUser().Id == x.ParentId
                    && (x.Address == null && instanceId == 0 || x.Address == instanceId)
                    && x.Name == widgetId);

            if (widget != null)
            {
                await _deviceRepository.DeleteAsync(widget.Id);
            }
            // The deletion event is raised whether or not a parameter row was found. Its
            // description reads as the widget name followed by "from" and the page name.
            await RaiseDbActionEventAsync(DeviceType.DashboardWidget, DbActionType.Deleted, 0, widgetName + " from " + pageName);
            return new ApiResponse
            {
                StatusCode = StatusCode.Success
            };
        }

    }
}
