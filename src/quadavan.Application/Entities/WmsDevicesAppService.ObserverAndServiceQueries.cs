using System;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services;
using Microsoft.Extensions.Logging;
using Abp.Dependency;
using Abp.Threading;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using System.Collections.Concurrent;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Abp.Authorization;
using Abp.Localization;
using Abp.Extensions;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.Entities.Common;
using quadavan.ServiceCore;
using Microsoft.EntityFrameworkCore;
using Abp.Runtime.Caching;
using Shared = quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Mvc;
using quadavan.Services.ConfigDataParser;
using System.Data;
using System.Transactions;
using Microsoft.Data.SqlClient;
using quadavan.Auditing;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Sends the change described by the instance fields to the panel comms service, then sends
        /// each audit helper's collected change logs. The comms call is awaited before any audit
        /// send, so if the comms call throws, no audit log is sent for this change.
        /// </summary>
        private async Task HandleChangedEntity(int deviceId, DeviceType changedEntityType, string timezone = null)
        {
            // With no config UID there is no device to address, so the method returns before both
            // the comms call and the audit sends.
            if (string.IsNullOrEmpty(_configUid))
            {
                return;
            }

            // The branch is chosen from the type encoded in _configUid, not from the
            // changedEntityType argument, so the UID recorded for the edit decides which message
            // is sent.
            var panelDeviceType = UidHelper.GetDeviceType(_configUid);
            if (panelDeviceType == DeviceType.Controller)
            {
                // A controller gets a control action carrying _controllerCommand instead of a
                // config request. This happens even when _skipSendToPanel is set, because that
                // flag is only checked on the non-controller branch.
                await PanelCommsServiceClient.SendControlActionAsync(_controllerCommand, _configUid, null);

                // Controller Configuration pushes the time zone to the firmware and has its
                // own config row, so it always needs its own config request.
                if (_controllerTimezoneChanged)
                {
                    // Builds the UID of the controller's configuration device. It uses the
                    // controller id taken from _configUid and 0 as the last component, so the
                    // request targets that row rather than the controller UID itself.
                    string cuid = UidHelper.BuildDeviceUid(DeviceType.ControllerConfiguration, UidHelper.GetControllerId(_configUid), 0);
                    // Options is fixed at 0 for this request. The non-controller branch passes
                    // _commsOptions instead.
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        ConfigCommand = ConfigCommand.None,
                        DeviceUid = cuid,
                        Options = 0
                    });
                }
            }
            else if (!_skipSendToPanel)
            {
                // Every device type other than Controller gets a plain config request for
                // _configUid with the caller-supplied _commsOptions, unless _skipSendToPanel
                // suppressed it.
                await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                {
                    ConfigCommand = ConfigCommand.None,
                    DeviceUid = _configUid,
                    Options = _commsOptions
                });
            }

            // The null-conditional chain makes the comparison a lifted int? comparison, which is
            // false when the helper or its audit info is null, so the send is skipped instead of
            // throwing. A log is sent only when at least one change entry was collected.
            if (_auditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
            {
                await _auditHelper.SendAuditLog();
            }

            // The door group helper is checked on its own, so it is sent even when the main helper
            // had nothing to send.
            if (_doorGroupAuditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
            {
                await _doorGroupAuditHelper.SendAuditLog();
            }

            // The area group helper goes last. The three sends run one after another, and a
            // failure in an earlier send stops the later ones.
            if (_areaGroupAuditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
            {
                await _areaGroupAuditHelper.SendAuditLog();
            }
        }

        /// <summary>
        /// A DeviceDto with an extra slot for data looked up from the device's parent. In this file
        /// it serves as the intermediate shape of the two-stage projection in GetDeviceQueryAsync.
        /// </summary>
        private class ExtendedDeviceDto : DeviceDto
        {
            /// <summary>
            /// Filled by a correlated subquery that finds the row whose Id equals the device's
            /// ParentId.
            /// </summary>
            public PanelData panelData { get; set; }
        }

        /// <summary>
        /// Returns a light list with only Identity, Id and DeviceType set and every other DeviceDto
        /// member left at its default. Unlike the other observer method, it runs the query at once.
        /// An empty type list yields an empty list.
        /// </summary>
        public async Task<List<DeviceDto>> GetAllDeviceLightsForObserverAsync
            (List<DeviceType> deviceTypeIds)
        {
            var deviceQuery = _deviceRepository.GetAll().AsNoTracking()
                    .Where(d => deviceTypeIds.Contains(d.Type))
                    .Select(d => new DeviceDto
                    {
                        Identity = d.Identity,
                        Id = d.Id,
                        DeviceType = d.Type
                    });

            // The query executes here and the rows are materialized, so later changes to the table
            // do not affect the returned list.
            var devices = await deviceQuery.ToListAsync();

            return devices;
        }


        /// <summary>
        /// Runs in two steps. First it materializes the ids of all devices whose type is in the
        /// list, then it builds the full projection from GetDeviceQueryAsync and limits it to those
        /// ids. The returned query is deferred, and the id list is sent as a parameter set when it
        /// runs. Rows added between the two steps are not in the id list, so they are left out.
        /// </summary>
        public async Task<IQueryable<DeviceDto>> GetAllForObserverAsync(List<DeviceType> deviceTypeIds)
        {
            var matchedIds = await _deviceRepository.GetAll().AsNoTracking()
                .Where(d => deviceTypeIds.Contains(d.Type))
                .Select(d => d.Id)
                .ToListAsync();


            // Both exclusion flags are false. Whether GetDeviceQueryAsync uses its parent-lookup
            // branch depends only on whether the list contains Panel or Controller.
            var dtoQ = await GetDeviceQueryAsync(deviceTypeIds,
                excludeReportTemplates: false, excludeLiftFloorNPanelFloor: false);

            var filteredQuery = dtoQ.Where(d => matchedIds.Contains(d.Id));

            return filteredQuery;
        }

        /// <summary>
        /// Builds the observer query for the given types, applies the input's filter and then its
        /// sort, and returns one page. The count is taken over all filtered rows, so TotalCount is
        /// the full match count while Items holds only the page selected by the input.
        /// </summary>
        public async Task<PagedResultDto<DeviceDto>> GetAllForObserverPaginatedAsync(GetWmsDevicesInput input,
            List<DeviceType> deviceTypeIds, bool excludeReportTemplates, bool excludeLiftFloorNPanelFloor)
        {
            var query = await GetAllForObserverAsync(deviceTypeIds);

            query = GetFilteredQuery(query, input);
            query = GetSortedFilteredQuery(query, input);
            var totalCount = await query.CountAsync();

            // Setting either Method or Path switches to descending Id order. A new
            // OrderByDescending starts a fresh ordering in LINQ, so it replaces whatever sort
            // GetSortedFilteredQuery applied, and export pages come out highest Id first.
            if (!string.IsNullOrEmpty(input.Method) || !string.IsNullOrEmpty(input.Path))
            {
                // This is internal - Export Report call
                query = query.OrderByDescending(a => a.Id);
            }
            
            // Counting ignores ordering, so this is the number of filtered rows before paging.
            int recordCount = await query.CountAsync();
            // PageBy applies the input's skip count and maximum result count, and the page is
            // materialized here.
            List<DeviceDto> deviceDtoList = await query.PageBy(input).ToListAsync();

            return new PagedResultDto<DeviceDto>(
                 recordCount,
                 deviceDtoList
             );
        }

        /// <summary>
        /// Returns a deferred DeviceDto query for the given types. The method contains no await, so
        /// it completes synchronously and executes nothing. Because &amp;&amp; binds tighter than
        /// ||, the flat branch is taken when the list is null or contains neither Panel nor
        /// Controller. For example, [Site] takes the flat branch, while [Panel] or [Site,
        /// Controller] take the two-stage branch. The flat branch copies AntiPassback from the
        /// entity, and the two-stage branch always sets it to 0.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetDeviceQueryAsync(List<DeviceType> deviceTypeIds,
            bool excludeReportTemplates, bool excludeLiftFloorNPanelFloor)
        {
            IQueryable<DeviceDto> deviceQuery = null;

            if (deviceTypeIds == null || !deviceTypeIds.Contains(DeviceType.Panel)
                && !deviceTypeIds.Contains(DeviceType.Controller))
            {
                // Flat projection straight from the entity. EF Core translates the
                // SiteAntiPassbackTimer.Name navigation into a left join, so a device without a
                // timer gets a null name instead of an error.
                deviceQuery = _deviceRepository.GetAll()
                    .Where(x => deviceTypeIds.Contains(x.Type))
                    .Select(x => new DeviceDto
                    {
                        AutoTimeSync = false,
                        configurationData = string.Empty,
                        DeviceOnline = false,
                        Identity = x.Identity,
                        LicenseStatus = 0,
                        MacID = string.Empty,
                        Id = x.Id,
                        DeviceType = x.Type,
                        ParentId = x.ParentId,
                        Name = x.Name,
                        Location = x.Location,
                        SerialNumber = x.SerialNumber,
                        Vender = x.Vender,
                        CommunicationType = x.CommunicationType,
                        CommTestLaterMinutes = x.CommTestLaterMinutes,
                        CommunicationPriority = x.CommunicationPriority,
                        PortStatus = x.PortStatus,
                        Ip = x.IPAddress,
                        KeypadProtocol = x.KeypadProtocol,
                        Description = x.Description,
                        SiteGMTRule = x.SiteGMTRule,
                        LoopCount = x.LoopCount,
                        LoopAddress = x.LoopAddress,
                        InputCount = x.InputCount,
                        InputAddress = x.InputAddress,
                        OutputCount = x.OutputCount,
                        OutputAddress = x.OutputAddress,
                        ReaderPorts = x.ReaderPorts,
                        ReaderAddress = x.ReaderAddress,
                        HTInterval = x.HTInterval,
                        HTTolerance = x.HTTolerance,
                        AlarmInterval = x.AlarmInterval,
                        AlarmTolerance = x.AlarmTolerance,
                        CurrentConfigVersion = 0,
                        EthernetModuleLoc = x.EthernetModuleLoc,
                        EthernetIPAddress = x.EthernetIPAddress,
                        EthernetDeviceName = x.EthernetDeviceName,
                        EthernetIPPort = x.EthernetIPPort,
                        EthernetConnectRole = x.EthernetConnectRole,
                        Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                        Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                        Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                        Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                        KeypadModuleLoc = x.KeypadModuleLoc,
                        KeypadIPAddress = x.KeypadIPAddress,
                        KeypadDeviceName = x.KeypadDeviceName,
                        KeypadIPPort = x.KeypadIPPort,
                        ConnectRole = x.ConnectRole,
                        KeypadType = x.KeypadType,
                        CommPort = x.CommPort,
                        ConnectType = x.ConnectType,
                        BaudRate = x.BaudRate,
                        ModemInitString = x.ModemInitString,
                        Password = x.Password,
                        ExtraInterval = x.ExtraInterval,
                        AreaChange = x.AreaChange,
                        IsTransferToDgp = x.IsTransferToDgp,
                        HasLiftLogic = x.HasLiftLogic,
                        ConfigDataId = 0,
                        AntiPassback = x.AntiPassback,
                        AntiPassbackMode = x.AntiPassbackMode,
                        SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                        SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                        SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                        SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer.Name,
                        ViewName = x.ViewName,
                        ViewSubName = x.ViewSubName,
                        DeviceStatus = DeviceStatuses.Active,
                        WirelessDevicesLink = x.WirelessDevicesLink,
                        DeviceUid = x.DeviceUid
                    });
            }
            else
            {
                // First stage: the same columns as the flat branch plus a panelData lookup on the
                // device's parent, with AntiPassback fixed at 0.
                IQueryable<ExtendedDeviceDto> devQuery = _deviceRepository.GetAll()
                    .Where(x => deviceTypeIds.Contains(x.Type))
                    .Select(x => new ExtendedDeviceDto
                    {
                        AutoTimeSync = false,
                        configurationData = string.Empty,
                        DeviceOnline = false,
                        Identity = x.Identity,
                        LicenseStatus = 0,
                        MacID = string.Empty,
                        panelData = (from cg in _deviceRepository.GetAll() // panel
                                     where cg.Id == x.ParentId.Value
                                     select new PanelData
                                     {
                                         // Only the parent's D3000Type is read. FirstOrDefault
                                         // yields null when ParentId is null or no row matches, so
                                         // a device without a parent still appears.
                                         D3000Type = cg.D3000Type
                                     }).FirstOrDefault(),
                        Id = x.Id,
                        DeviceType = x.Type,
                        ParentId = x.ParentId,
                        Name = x.Name,
                        Location = x.Location,
                        SerialNumber = x.SerialNumber,
                        Vender = x.Vender,
                        CommunicationType = x.CommunicationType,
                        CommTestLaterMinutes = x.CommTestLaterMinutes,
                        CommunicationPriority = x.CommunicationPriority,
                        PortStatus = x.PortStatus,
                        Ip = x.IPAddress,
                        KeypadProtocol = x.KeypadProtocol,
                        Description = x.Description,
                        SiteGMTRule = x.SiteGMTRule,
                        LoopCount = x.LoopCount,
                        LoopAddress = x.LoopAddress,
                        InputCount = x.InputCount,
                        InputAddress = x.InputAddress,
                        OutputCount = x.OutputCount,
                        OutputAddress = x.OutputAddress,
                        ReaderPorts = x.ReaderPorts,
                        ReaderAddress = x.ReaderAddress,
                        HTInterval = x.HTInterval,
                        HTTolerance = x.HTTolerance,
                        AlarmInterval = x.AlarmInterval,
                        AlarmTolerance = x.AlarmTolerance,
                        CurrentConfigVersion = 0,
                        EthernetModuleLoc = x.EthernetModuleLoc,
                        EthernetIPAddress = x.EthernetIPAddress,
                        EthernetDeviceName = x.EthernetDeviceName,
                        EthernetIPPort = x.EthernetIPPort,
                        EthernetConnectRole = x.EthernetConnectRole,
                        Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                        Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                        Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                        Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                        KeypadModuleLoc = x.KeypadModuleLoc,
                        KeypadIPAddress = x.KeypadIPAddress,
                        KeypadDeviceName = x.KeypadDeviceName,
                        KeypadIPPort = x.KeypadIPPort,
                        ConnectRole = x.ConnectRole,
                        KeypadType = x.KeypadType,
                        CommPort = x.CommPort,
                        ConnectType = x.ConnectType,
                        BaudRate = x.BaudRate,
                        ModemInitString = x.ModemInitString,
                        Password = x.Password,
                        ExtraInterval = x.ExtraInterval,
                        AreaChange = x.AreaChange,
                        IsTransferToDgp = x.IsTransferToDgp,
                        HasLiftLogic = x.HasLiftLogic,
                        ConfigDataId = 0,
                        AntiPassback = 0,
                        AntiPassbackMode = x.AntiPassbackMode,
                        SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                        SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                        SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                        SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer.Name,
                        ViewName = x.ViewName,
                        ViewSubName = x.ViewSubName,
                        DeviceStatus = DeviceStatuses.Active,
                        WirelessDevicesLink = x.WirelessDevicesLink,
                        DeviceUid = x.DeviceUid
                    });

                // Second stage: maps the intermediate shape back to a plain DeviceDto so that both
                // branches return the same type. EF composes the two projections into one SQL
                // statement. Members are read from the first stage (Ip and
                // SiteAntiPassbackTimerName are already projected there), and AntiPassback stays
                // 0.
                deviceQuery = devQuery
                    .Select(x => new DeviceDto
                    {
                        AutoTimeSync = false,
                        configurationData = string.Empty,
                        DeviceOnline = false,
                        Identity = x.Identity,
                        LicenseStatus = 0,
                        MacID = string.Empty,
                        Id = x.Id,
                        DeviceType = x.DeviceType,
                        ParentId = x.ParentId,
                        Name = x.Name,
                        Location = x.Location,
                        SerialNumber = x.SerialNumber,
                        Vender = x.Vender,
                        CommunicationType = x.CommunicationType,
                        CommTestLaterMinutes = x.CommTestLaterMinutes,
                        CommunicationPriority = x.CommunicationPriority,
                        PortStatus = x.PortStatus,
                        Ip = x.Ip,
                        KeypadProtocol = x.KeypadProtocol,
                        Description = x.Description,
                        SiteGMTRule = x.SiteGMTRule,
                        LoopCount = x.LoopCount,
                        LoopAddress = x.LoopAddress,
                        InputCount = x.InputCount,
                        InputAddress = x.InputAddress,
                        OutputCount = x.OutputCount,
                        OutputAddress = x.OutputAddress,
                        ReaderPorts = x.ReaderPorts,
                        ReaderAddress = x.ReaderAddress,
                        HTInterval = x.HTInterval,
                        HTTolerance = x.HTTolerance,
                        AlarmInterval = x.AlarmInterval,
                        AlarmTolerance = x.AlarmTolerance,
                        CurrentConfigVersion = 0,
                        EthernetModuleLoc = x.EthernetModuleLoc,
                        EthernetIPAddress = x.EthernetIPAddress,
                        EthernetDeviceName = x.EthernetDeviceName,
                        EthernetIPPort = x.EthernetIPPort,
                        EthernetConnectRole = x.EthernetConnectRole,
                        Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                        Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                        Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                        Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                        KeypadModuleLoc = x.KeypadModuleLoc,
                        KeypadIPAddress = x.KeypadIPAddress,
                        KeypadDeviceName = x.KeypadDeviceName,
                        KeypadIPPort = x.KeypadIPPort,
                        ConnectRole = x.ConnectRole,
                        KeypadType = x.KeypadType,
                        CommPort = x.CommPort,
                        ConnectType = x.ConnectType,
                        BaudRate = x.BaudRate,
                        ModemInitString = x.ModemInitString,
                        Password = x.Password,
                        ExtraInterval = x.ExtraInterval,
                        AreaChange = x.AreaChange,
                        IsTransferToDgp = x.IsTransferToDgp,
                        HasLiftLogic = x.HasLiftLogic,
                        ConfigDataId = 0,
                        AntiPassback = 0,
                        AntiPassbackMode = x.AntiPassbackMode,
                        SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                        SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                        SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                        SiteAntiPassbackTimerName = x.SiteAntiPassbackTimerName,
                        ViewName = x.ViewName,
                        ViewSubName = x.ViewSubName,
                        DeviceStatus = DeviceStatuses.Active,
                        WirelessDevicesLink = x.WirelessDevicesLink,
                        DeviceUid = x.DeviceUid
                    });
            }

            // Either branch returns a query that has not run, so the caller's filters and paging
            // are translated together with the projection.
            return deviceQuery;
        }

        /// <summary>
        /// Returns a page of Panel and Controller devices. The fixed type list always sends
        /// GetDeviceQueryAsync down its two-stage branch, so AntiPassback is 0 in every row. The
        /// input's filter and sort are applied before counting and paging.
        /// </summary>
        public async Task<PagedResultDto<DeviceDto>> GetWmsDevicesAsync(GetWmsDevicesInput input)
        {
            List<DeviceType> deviceTypeIds = new()
            {
                DeviceType.Panel,
                DeviceType.Controller
            };

            var query = await GetDeviceQueryAsync(deviceTypeIds, excludeReportTemplates: false, excludeLiftFloorNPanelFloor: false);

            query = GetFilteredQuery(query, input);
            query = GetSortedFilteredQuery(query, input);
            // TotalCount covers every row that passes the filter, before paging.
            var totalCount = await query.CountAsync();

            // The page is selected by the input's skip count and maximum result count and
            // materialized here.
            var deviceDtoList = await query
            .AsNoTracking()
            .PageBy(input)
            .ToListAsync();

            // The result pairs the full filtered count with the current page only.
            return new PagedResultDto<DeviceDto>(
            totalCount,
            deviceDtoList
            );
        }

        /// <summary>
        /// Returns the license status stored in the device's config JSON, found through the device
        /// whose Identity matches, or -1 when there is none. It uses a fresh DbContext from the
        /// factory, disposed by the using block, so it does not share the repository's unit of
        /// work.
        /// </summary>
        public async Task<int> GetLicenseValue(string identity)
        {
            // The catch rethrows with a bare throw, so the original exception and stack trace,
            // including JSON and database errors, reach the caller unchanged.
            try
            {
                using (var _dbContext = quadavanServiceDbContext.CreateDbContext())
                {
                    // Resolve the authoritative config for this device via its Identity (UID).
                    // Identity is globally unique and is already stamped on inbound messages from the
                    // device itself, so filtering on "any row with DeviceId = X" is wrong — the same int
                    // DeviceId exists in different Ids for each device type (Panel vs DGP vs ...).
                    var configData = await _dbContext.DeviceConfigs
                        .FirstOrDefaultAsync(cfg => cfg.DeviceId == _dbContext.Devices
                            .Where(d => d.Identity == identity)
                            .Select(d => d.Id)
                            .FirstOrDefault());

                    // A missing config row and an empty ConfigData string both fall through to the
                    // -1 result without attempting to deserialize.
                    if (configData != null && !string.IsNullOrEmpty(configData.ConfigData))
                    {
                        // System.Text.Json throws JsonException on malformed text, and that
                        // exception propagates. The literal JSON null deserializes to null and is
                        // handled by the next check.
                        var data = JsonSerializer.Deserialize<NacGroupedData>(configData.ConfigData);
                        if (data != null)
                        {
                            // Only a LicenseStatus that has a value counts. An absent status falls
                            // through to -1 just like a missing config.
                            if (data.CommonDgpOptions.LicenseStatus.HasValue)
                            {
                                // Converts the nullable status to int. This path is reached only
                                // after the HasValue check above.
                                return (int)data.CommonDgpOptions.LicenseStatus;
                            }
                        }
                    }

                    // -1 is the single result for every case where no status was found: no device,
                    // no config, empty config, null JSON or unset status.
                    return -1;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns license status plus an identity for the device whose config row has DeviceId
        /// equal to input.Id, or null when no status can be read. Unlike GetLicenseValue, it
        /// matches the config row by the numeric id directly, and it uses its own short-lived
        /// DbContext.
        /// </summary>
        public async Task<DeviceLicenseInfoDto> GetLicenseInfo(EntityDto input)
        {
            // state stays null on every path that does not find a license status, and null is what
            // the caller receives.
            DeviceLicenseInfoDto state = null;
            using (var _dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                // The first config row whose DeviceId equals the requested id is used.
                var configData = await _dbContext.DeviceConfigs
                    .FirstOrDefaultAsync(cfg => cfg.DeviceId == input.Id);

                // Missing or empty config leaves state null without deserializing anything.
                if (configData != null && !string.IsNullOrEmpty(configData.ConfigData))
                {
                    // Malformed JSON throws JsonException here, and nothing in this method catches
                    // it.
                    var data = JsonSerializer.Deserialize<NacGroupedData>(configData.ConfigData);
                    if (data != null)
                    {
                        // Only when a status is present does the method read a second value from
                        // the database.
                        if (data.CommonDgpOptions.LicenseStatus.HasValue)
                        {
                            // Joins the config's device to the device whose Id equals its ParentId
                            // and takes that row's Identity. FirstAsync throws
                            // InvalidOperationException when the device has no parent or the
                            // parent row is missing, so in that case the method throws instead of
                            // returning null.
                            var grandParentIdentity = await (from dgp in _dbContext.Devices
                                                             join panel in _dbContext.Devices on dgp.ParentId equals (int?)panel.Id
                                                             where dgp.Id == configData.DeviceId
                                                             select panel.Identity)
                                .FirstAsync();
                            // The DTO's Id is set to the requested id, so callers can match
                            // results to requests.
                            state = new DeviceLicenseInfoDto((int)data.CommonDgpOptions.LicenseStatus, grandParentIdentity) { Id = input.Id };
                        }
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Returns a page of Panel and Controller devices shaped for the control view, with HT and
        /// alarm mode derived rather than copied. Panel ids with server HT or alarm mode enabled
        /// are materialized first and then used in the projection as a parameter list.
        /// </summary>
        public async Task<PagedResultDto<DeviceControlDto>> GetWmsDevicesForControlAsync(GetWmsDevicesForControlInput input)
        {
            // The raw PanelMode values that allow AlarmMode to be reported as enabled. They are
            // compared against the stored PanelMode before the panel adjustment below.
            int[] validModes = { 40, 50, 63, 63, 63, 63, 63 };
            List<DeviceType> deviceTypeIds = new()
            {
                DeviceType.Panel,
                DeviceType.Controller
            };

            var deviceQuery = _deviceRepository.GetAll()
                .Where(x => deviceTypeIds.Contains(x.Type));

            // Only Panel rows are collected, and a panel qualifies when either mode is enabled.
            // Controllers can never be in this list, so their HTMode and AlarmMode are always
            // Disabled.
            var panelIdList = await _deviceRepository.GetAll()
                .Where(d => d.Type == DeviceType.Panel)
                .Where(d => d.HTMode == ServerHTMode.Enabled || d.AlarmMode == ServerAlarmMode.Enabled)
                .Select(d => d.Id)
                .ToListAsync();

            // PanelMode is reduced by one for panels only, and controllers keep the stored value.
            // For example, a listed panel stored with PanelMode 40 is reported with PanelMode 39
            // and AlarmMode Enabled because 40 is in validModes, while the same panel stored with
            // 41 gets AlarmMode Disabled. HTMode depends only on being in the list. State is
            // copied from the entity's DeviceStatus.
            var q = deviceQuery.Select(x => new DeviceControlDto
            {
                Id = x.Id,
                DeviceType = x.Type,
                PanelMode = x.Type == DeviceType.Panel ? (x.PanelMode - 1) : x.PanelMode,
                ParentId = x.ParentId,
                Name = x.Name,
                Location = x.Location,
                SerialNumber = x.SerialNumber,
                Vender = x.Vender,
                HTMode = panelIdList.Contains(x.Id) ? (int)ServerHTMode.Enabled : (int)ServerHTMode.Disabled,
                AlarmMode = validModes.Contains(x.PanelMode) && panelIdList.Contains(x.Id) ? (int)ServerAlarmMode.Enabled : (int)ServerAlarmMode.Disabled,
                State = x.DeviceStatus
            });

            // The count covers every Panel and Controller row, because this method applies no text
            // filter.
            var totalCount = await q.CountAsync();

            // The effective sort is DeviceType descending and then Id ascending, which gives a
            // repeatable order so that pages do not overlap.
            List<DeviceControlDto> dtos = await q
                .OrderBy(x => x.ParentId)
                .OrderByDescending(x => x.DeviceType)
                .ThenBy(x => x.Id)
                .PageBy(input)
                .ToListAsync();

            // The result pairs the full row count with the current page.
            return new PagedResultDto<DeviceControlDto>(totalCount, dtos);
        }

        /// <summary>
        /// Builds the same control projection as the paged method, but for caller-supplied types,
        /// and returns it unordered and unpaged as a deferred query. The panel id list is read when
        /// this method is called, so mode changes made after that are not reflected when the query
        /// later runs. For types other than Panel, PanelMode is copied unchanged and both modes are
        /// Disabled.
        /// </summary>
        public async Task<IQueryable<DeviceControlDto>> GetAllForControlAsync(List<DeviceType> deviceTypeIds)
        {
            // Same raw PanelMode set as in GetWmsDevicesForControlAsync. AlarmMode also requires
            // the device to be in the panel list.
            int[] validModes = { 40, 50, 63, 63, 63, 63, 63 };

            var deviceQuery = _deviceRepository.GetAll()
                .Where(x => deviceTypeIds.Contains(x.Type));

            // Materialized now and embedded as a parameter list when the returned query executes.
            var panelIdList = await _deviceRepository.GetAll()
                .Where(d => d.Type == DeviceType.Panel)
                .Where(d => d.HTMode == ServerHTMode.Enabled || d.AlarmMode == ServerAlarmMode.Enabled)
                .Select(d => d.Id)
                .ToListAsync();

            var q = deviceQuery.Select(x => new DeviceControlDto
            {
                Id = x.Id,
                DeviceType = x.Type,
                PanelMode = x.Type == DeviceType.Panel ? (x.PanelMode - 1) : x.PanelMode,
                ParentId = x.ParentId,
                Name = x.Name,
                Location = x.Location,
                SerialNumber = x.SerialNumber,
                Vender = x.Vender,
                HTMode = panelIdList.Contains(x.Id) ? (int)ServerHTMode.Enabled : (int)ServerHTMode.Disabled,
                AlarmMode = validModes.Contains(x.PanelMode) && panelIdList.Contains(x.Id) ? (int)ServerAlarmMode.Enabled : (int)ServerAlarmMode.Disabled,
                State = x.DeviceStatus
            });

            // Nothing has run against the device table yet, so the caller can still filter, sort
            // and page in SQL.
            return q;
        }


        /// <summary>
        /// Returns DeviceDto rows for the given types, limited to selected regions when region ids
        /// are supplied. In the region path it uses the repositories passed as arguments rather
        /// than the class's own repository, so those arguments must be non-null whenever region ids
        /// are given.
        /// </summary>
        protected virtual async Task<IQueryable<DeviceDto>> GetAllCommonAsync(
            List<DeviceType> deviceTypeIds = null,
            bool excludeReportTemplates = false,
            bool excludeLiftFloorNPanelFloor = false, IList<int>? fitleredRegionIds = null,
            IRepository<Device> deviceRepository = null,
            IRepository<DeviceConfig> deviceConfigRepository = null, IListAppService listAppService = null,
            IRepository<Site> siteRepository = null, int userId = 0,
            IRepository<CustomMap> customMapRepository = null, bool excludeControllers = false
            )
        {
            // A null type list defaults to Site, Panel and Controller. Any explicit list, even an
            // empty one, is used as given, and an empty list matches no rows.
            if (deviceTypeIds == null)
            {
                deviceTypeIds = new List<DeviceType>()
                {
                    DeviceType.Site,
                    DeviceType.Panel,
                    DeviceType.Controller
                };
            }

            IQueryable<DeviceDto> query;
            // Region path: the devices are collected into memory, and the returned query then runs
            // over that list with LINQ to Objects instead of in the database.
            if (fitleredRegionIds != null && fitleredRegionIds.Any())
            {
                List<Device> deviceList = new List<Device>();
                List<int> panelIds = new List<int>();
                List<string> siteUids = new List<string>();

                // First, fetch matches for the regions' main device type.
                var mainTypeMatches = await deviceRepository.GetAll().Include(d => d.SiteAntiPassbackTimer)
                            .Where(d => fitleredRegionIds.Contains(d.Id)).ToListAsync();
                deviceList.AddRange(mainTypeMatches);

                // Based on the user input expand the child matches.
                if (fitleredRegionIds != null && fitleredRegionIds.Any())
                {
                    // Iterate over list of Regions searching for panels and sites
                    foreach (int i in fitleredRegionIds)
                    {
                        // Each region id costs one config lookup plus an expansion query. An id
                        // without a config row contributes only its direct match from above.
                        DeviceConfig config = await deviceConfigRepository.FirstOrDefaultAsync(d => d.DeviceId == i);
                        if (config == null)
                        {
                            continue;
                        }
                        // The config's SubType picks the expansion. A null SubType is treated as
                        // 0, and types without a case add nothing.
                        switch ((DeviceType)(config.SubType ?? 0))
                        {
                            case DeviceType.Root:
                                {
                                    // A Root region adds every Panel in the table, whatever site
                                    // it belongs to.
                                    List<Device> rootFilteredQuery2 = await deviceRepository.GetAll().Include(d => d.SiteAntiPassbackTimer)
                                        .Where(d => d.Type == DeviceType.Panel).ToListAsync();
                                    deviceList.AddRange(rootFilteredQuery2);
                                    break;
                                }
                            case DeviceType.Site:
                                {
                                    // A Site region adds the Panels whose Identity is among the
                                    // UIDs returned for that site. Each Site case replaces
                                    // siteUids, so the list holds only the latest site's UIDs.
                                    siteUids = await BaseUmsAppService
                                                .FindAllSiteUidsAsync(i,
                                                siteRepository, deviceRepository);

                                    // A null or empty UID list adds nothing for this site.
                                    if (siteUids?.Any() == true)
                                    {
                                        List<Device> panelFilteredQuery2 = await deviceRepository.GetAll().Include(d => d.SiteAntiPassbackTimer)
                                            .Where(d => siteUids.Contains(d.Identity) && d.Type == DeviceType.Panel).ToListAsync();
                                        deviceList.AddRange(panelFilteredQuery2);

                                    }

                                    break;
                                }
                            case DeviceType.Panel:
                            case DeviceType.Controller:
                                {
                                    // Region id 0 is skipped. Any other Panel or Controller region
                                    // adds its own device row, which may already be in the list
                                    // from the direct match.
                                    if (i != 0)
                                    {
                                        panelIds.Add(i);
                                        List<Device> panelFilteredQuery3 = await deviceRepository.GetAll().Include(d => d.SiteAntiPassbackTimer)
                                            .Where(d => d.Id == i).ToListAsync();
                                        deviceList.AddRange(panelFilteredQuery3);
                                    }

                                    break;
                                }
                        }
                    }

                    siteUids = siteUids.Distinct().ToList();
                }

                // Distinct is applied because a device can be reached more than once, for example
                // a panel selected directly and also through its site or the root.
                List<Device> filteredQuery = new List<Device>(deviceList.Distinct());

                // The type filter is applied after expansion. Expanded panels are dropped when
                // Panel is not among the requested types, while directly selected devices of other
                // requested types stay. The null-conditional timer access is needed because this
                // projection runs in memory, where a null navigation would throw. The list is
                // wrapped with AsQueryable, and EF's async operators such as ToListAsync cannot
                // run on it, so callers must enumerate it synchronously.
                query = filteredQuery
                .Where(x => deviceTypeIds.Contains(x.Type))
                .Select(x => new DeviceDto
                {
                    AutoTimeSync = false,
                    configurationData = string.Empty,
                    DeviceOnline = false,
                    Identity = x.Identity,
                    LicenseStatus = 0,
                    MacID = string.Empty,
                    Id = x.Id,
                    DeviceType = x.Type,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    Location = x.Location,
                    SerialNumber = x.SerialNumber,
                    Vender = x.Vender,
                    CommunicationType = x.CommunicationType,
                    CommTestLaterMinutes = x.CommTestLaterMinutes,
                    CommunicationPriority = x.CommunicationPriority,
                    PortStatus = x.PortStatus,
                    Ip = x.IPAddress,
                    KeypadProtocol = x.KeypadProtocol,
                    Description = x.Description,
                    SiteGMTRule = x.SiteGMTRule,
                    LoopCount = x.LoopCount,
                    LoopAddress = x.LoopAddress,
                    InputCount = x.InputCount,
                    InputAddress = x.InputAddress,
                    OutputCount = x.OutputCount,
                    OutputAddress = x.OutputAddress,
                    ReaderPorts = x.ReaderPorts,
                    ReaderAddress = x.ReaderAddress,
                    HTInterval = x.HTInterval,
                    HTTolerance = x.HTTolerance,
                    AlarmInterval = x.AlarmInterval,
                    AlarmTolerance = x.AlarmTolerance,
                    CurrentConfigVersion = 0,
                    EthernetModuleLoc = x.EthernetModuleLoc,
                    EthernetIPAddress = x.EthernetIPAddress,
                    EthernetDeviceName = x.EthernetDeviceName,
                    EthernetIPPort = x.EthernetIPPort,
                    EthernetConnectRole = x.EthernetConnectRole,
                    Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                    Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                    Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                    Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                    KeypadModuleLoc = x.KeypadModuleLoc,
                    KeypadIPAddress = x.KeypadIPAddress,
                    KeypadDeviceName = x.KeypadDeviceName,
                    KeypadIPPort = x.KeypadIPPort,
                    ConnectRole = x.ConnectRole,
                    KeypadType = x.KeypadType,
                    CommPort = x.CommPort,
                    ConnectType = x.ConnectType,
                    BaudRate = x.BaudRate,
                    ModemInitString = x.ModemInitString,
                    Password = x.Password,
                    ExtraInterval = x.ExtraInterval,
                    AreaChange = x.AreaChange,
                    IsTransferToDgp = x.IsTransferToDgp,
                    HasLiftLogic = x.HasLiftLogic,
                    ConfigDataId = 0,
                    AntiPassback = x.AntiPassback,
                    AntiPassbackMode = x.AntiPassbackMode,
                    SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                    SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                    SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                    SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer?.Name,
                    ViewName = x.ViewName,
                    ViewSubName = x.ViewSubName,
                    DeviceStatus = DeviceStatuses.Active,
                    WirelessDevicesLink = x.WirelessDevicesLink,
                    DeviceUid = x.DeviceUid
                })
                .AsQueryable();
            }
            else
            {
                // Unfiltered path: a database query over the class's own repository, so later
                // filters and paging are translated to SQL.
                query = _deviceRepository.GetAll()
                .Where(x => deviceTypeIds.Contains(x.Type))
                .Select(x => new DeviceDto
                {
                    AutoTimeSync = false,
                    configurationData = string.Empty,
                    DeviceOnline = false,
                    Identity = x.Identity,
                    LicenseStatus = 0,
                    MacID = string.Empty,
                    Id = x.Id,
                    DeviceType = x.Type,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    Location = x.Location,
                    SerialNumber = x.SerialNumber,
                    Vender = x.Vender,
                    CommunicationType = x.CommunicationType,
                    CommTestLaterMinutes = x.CommTestLaterMinutes,
                    CommunicationPriority = x.CommunicationPriority,
                    PortStatus = x.PortStatus,
                    Ip = x.IPAddress,
                    KeypadProtocol = x.KeypadProtocol,
                    Description = x.Description,
                    SiteGMTRule = x.SiteGMTRule,
                    LoopCount = x.LoopCount,
                    LoopAddress = x.LoopAddress,
                    InputCount = x.InputCount,
                    InputAddress = x.InputAddress,
                    OutputCount = x.OutputCount,
                    OutputAddress = x.OutputAddress,
                    ReaderPorts = x.ReaderPorts,
                    ReaderAddress = x.ReaderAddress,
                    HTInterval = x.HTInterval,
                    HTTolerance = x.HTTolerance,
                    AlarmInterval = x.AlarmInterval,
                    AlarmTolerance = x.AlarmTolerance,
                    CurrentConfigVersion = 0,
                    EthernetModuleLoc = x.EthernetModuleLoc,
                    EthernetIPAddress = x.EthernetIPAddress,
                    EthernetDeviceName = x.EthernetDeviceName,
                    EthernetIPPort = x.EthernetIPPort,
                    EthernetConnectRole = x.EthernetConnectRole,
                    Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                    Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                    Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                    Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                    KeypadModuleLoc = x.KeypadModuleLoc,
                    KeypadIPAddress = x.KeypadIPAddress,
                    KeypadDeviceName = x.KeypadDeviceName,
                    KeypadIPPort = x.KeypadIPPort,
                    ConnectRole = x.ConnectRole,
                    KeypadType = x.KeypadType,
                    CommPort = x.CommPort,
                    ConnectType = x.ConnectType,
                    BaudRate = x.BaudRate,
                    ModemInitString = x.ModemInitString,
                    Password = x.Password,
                    ExtraInterval = x.ExtraInterval,
                    AreaChange = x.AreaChange,
                    IsTransferToDgp = x.IsTransferToDgp,
                    HasLiftLogic = x.HasLiftLogic,
                    ConfigDataId = 0,
                    AntiPassback = x.AntiPassback,
                    AntiPassbackMode = x.AntiPassbackMode,
                    SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                    SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                    SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                    SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer.Name,
                    ViewName = x.ViewName,
                    ViewSubName = x.ViewSubName,
                    DeviceStatus = DeviceStatuses.Active,
                    WirelessDevicesLink = x.WirelessDevicesLink,
                    DeviceUid = x.DeviceUid
                });
            }


            // The exclusions are applied in both paths. With the default type list these report
            // types are already absent, so the flags change the result only when the caller passes
            // broader types.
            if (excludeReportTemplates)
            {
                query = query.Where(d => d.DeviceType != DeviceType.QuickReport &&
                    d.DeviceType != DeviceType.ScheduleReport);
            }

            // We don't want to display Panel Floor entities in the Commission panel
            if (excludeLiftFloorNPanelFloor)
            {
                // Both floor types are removed together. One cannot be excluded without the other.
                query = query.Where(d => d.DeviceType != DeviceType.PanelFloor && d.DeviceType != DeviceType.LiftFloor);
            }


            return query;
        }

        #region Update Extended Properties for Panel Paging

        // Used only for DataTable Uploads
        public async Task<IQueryable<DeviceDto>> GetAllForUploadAndObserversAsync()
        {

            // Used for uploads and observers: every device row of every type, with no type filter,
            // projected in the same flat shape as GetDeviceQueryAsync with AntiPassback copied
            // from the entity.
            IQueryable<DeviceDto> query;

            // Deferred query over the whole table. Callers must add their own filters and paging,
            // or the whole table is read.
            query = _deviceRepository.GetAll()
                .Select(x => new DeviceDto
                {
                    AutoTimeSync = false,
                    configurationData = string.Empty,
                    DeviceOnline = false,
                    Identity = x.Identity,
                    LicenseStatus = 0,
                    MacID = string.Empty,
                    Id = x.Id,
                    DeviceType = x.Type,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    Location = x.Location,
                    SerialNumber = x.SerialNumber,
                    Vender = x.Vender,
                    CommunicationType = x.CommunicationType,
                    CommTestLaterMinutes = x.CommTestLaterMinutes,
                    CommunicationPriority = x.CommunicationPriority,
                    PortStatus = x.PortStatus,
                    Ip = x.IPAddress,
                    KeypadProtocol = x.KeypadProtocol,
                    Description = x.Description,
                    SiteGMTRule = x.SiteGMTRule,
                    LoopCount = x.LoopCount,
                    LoopAddress = x.LoopAddress,
                    InputCount = x.InputCount,
                    InputAddress = x.InputAddress,
                    OutputCount = x.OutputCount,
                    OutputAddress = x.OutputAddress,
                    ReaderPorts = x.ReaderPorts,
                    ReaderAddress = x.ReaderAddress,
                    HTInterval = x.HTInterval,
                    HTTolerance = x.HTTolerance,
                    AlarmInterval = x.AlarmInterval,
                    AlarmTolerance = x.AlarmTolerance,
                    CurrentConfigVersion = 0,
                    EthernetModuleLoc = x.EthernetModuleLoc,
                    EthernetIPAddress = x.EthernetIPAddress,
                    EthernetDeviceName = x.EthernetDeviceName,
                    EthernetIPPort = x.EthernetIPPort,
                    EthernetConnectRole = x.EthernetConnectRole,
                    Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                    Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                    Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                    Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                    KeypadModuleLoc = x.KeypadModuleLoc,
                    KeypadIPAddress = x.KeypadIPAddress,
                    KeypadDeviceName = x.KeypadDeviceName,
                    KeypadIPPort = x.KeypadIPPort,
                    ConnectRole = x.ConnectRole,
                    KeypadType = x.KeypadType,
                    CommPort = x.CommPort,
                    ConnectType = x.ConnectType,
                    BaudRate = x.BaudRate,
                    ModemInitString = x.ModemInitString,
                    Password = x.Password,
                    ExtraInterval = x.ExtraInterval,
                    AreaChange = x.AreaChange,
                    IsTransferToDgp = x.IsTransferToDgp,
                    HasLiftLogic = x.HasLiftLogic,
                    ConfigDataId = 0,
                    AntiPassback = x.AntiPassback,
                    AntiPassbackMode = x.AntiPassbackMode,
                    SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                    SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                    SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                    SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer.Name,
                    ViewName = x.ViewName,
                    ViewSubName = x.ViewSubName,
                    DeviceStatus = DeviceStatuses.Active,
                    WirelessDevicesLink = x.WirelessDevicesLink,
                    DeviceUid = x.DeviceUid
                });

            // Returned without executing. The method has no await, so it completes synchronously.
            return query;
        }

        // Used only for paged upload data
        public async Task<IQueryable<DeviceDto>> GetAllForPanelPagingAsync()
        {
            // The type list is fixed to Panel and Controller, so callers cannot widen it.
            List<DeviceType> deviceTypeIds = new()
            {
                DeviceType.Panel,
                DeviceType.Controller
            };

            // The same columns as GetDeviceQueryAsync's flat branch but with AntiPassback fixed at
            // 0, matching the two-stage branch for these types, and without the parent lookup.
            IQueryable<DeviceDto> deviceQuery = _deviceRepository.GetAll()
                .Where(x => deviceTypeIds.Contains(x.Type))
                .Select(x => new DeviceDto
                {
                    AutoTimeSync = false,
                    configurationData = string.Empty,
                    DeviceOnline = false,
                    Identity = x.Identity,
                    LicenseStatus = 0,
                    MacID = string.Empty,
                    Id = x.Id,
                    DeviceType = x.Type,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    Location = x.Location,
                    SerialNumber = x.SerialNumber,
                    Vender = x.Vender,
                    CommunicationType = x.CommunicationType,
                    CommTestLaterMinutes = x.CommTestLaterMinutes,
                    CommunicationPriority = x.CommunicationPriority,
                    PortStatus = x.PortStatus,
                    Ip = x.IPAddress,
                    KeypadProtocol = x.KeypadProtocol,
                    Description = x.Description,
                    SiteGMTRule = x.SiteGMTRule,
                    LoopCount = x.LoopCount,
                    LoopAddress = x.LoopAddress,
                    InputCount = x.InputCount,
                    InputAddress = x.InputAddress,
                    OutputCount = x.OutputCount,
                    OutputAddress = x.OutputAddress,
                    ReaderPorts = x.ReaderPorts,
                    ReaderAddress = x.ReaderAddress,
                    HTInterval = x.HTInterval,
                    HTTolerance = x.HTTolerance,
                    AlarmInterval = x.AlarmInterval,
                    AlarmTolerance = x.AlarmTolerance,
                    CurrentConfigVersion = 0,
                    EthernetModuleLoc = x.EthernetModuleLoc,
                    EthernetIPAddress = x.EthernetIPAddress,
                    EthernetDeviceName = x.EthernetDeviceName,
                    EthernetIPPort = x.EthernetIPPort,
                    EthernetConnectRole = x.EthernetConnectRole,
                    Protocol1DescriptionPort = x.Protocol1DescriptionPort,
                    Protocol2DescriptionPort = x.Protocol2DescriptionPort,
                    Protocol3DescriptionPort = x.Protocol3DescriptionPort,
                    Protocol4DescriptionPort = x.Protocol4DescriptionPort,
                    KeypadModuleLoc = x.KeypadModuleLoc,
                    KeypadIPAddress = x.KeypadIPAddress,
                    KeypadDeviceName = x.KeypadDeviceName,
                    KeypadIPPort = x.KeypadIPPort,
                    ConnectRole = x.ConnectRole,
                    KeypadType = x.KeypadType,
                    CommPort = x.CommPort,
                    ConnectType = x.ConnectType,
                    BaudRate = x.BaudRate,
                    ModemInitString = x.ModemInitString,
                    Password = x.Password,
                    ExtraInterval = x.ExtraInterval,
                    AreaChange = x.AreaChange,
                    IsTransferToDgp = x.IsTransferToDgp,
                    HasLiftLogic = x.HasLiftLogic,
                    ConfigDataId = 0,
                    AntiPassback = 0,
                    AntiPassbackMode = x.AntiPassbackMode,
                    SiteAntiPassBackDurationMins = x.SiteAntiPassBackDurationMins,
                    SiteAntiPassBackToleranceMins = x.SiteAntiPassBackToleranceMins,
                    SiteAntiPassbackTimerId = x.SiteAntiPassbackTimerId,
                    SiteAntiPassbackTimerName = x.SiteAntiPassbackTimer.Name,
                    ViewName = x.ViewName,
                    ViewSubName = x.ViewSubName,
                    DeviceStatus = DeviceStatuses.Active,
                    WirelessDevicesLink = x.WirelessDevicesLink,
                    DeviceUid = x.DeviceUid
                });

            // The query has not run yet. Paging added by the caller is applied in SQL together
            // with this projection.
            return deviceQuery;
        }

        #endregion
    }
}
