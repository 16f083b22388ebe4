/*
 * Lists time zone devices that the current operator may see, supports select-all and batch delete
 * of the selected ones, and assigns a time zone to the controllers picked in a shared selection
 * list. The private GetAllQuery(input) builds the filtered query that GetAll, DeleteSelectedItems,
 * InitialiseList and the generic count and id overrides all reuse. Methods communicate through
 * instance fields: _userId, _tenantId and _operatorRegionId are refreshed on entry, _timezoneId
 * must be set before CheckTzAssignmentLimit runs, and _configMsgs is read by handlers on the unit
 * of work's Completed event, which send panel config requests and audit logs once the unit of work
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities;

public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
{
    /// <summary>
    /// Finds the lowest record slot from 1 to 99 that this controller's time zone and holiday links
    /// do not use. For example, if the used RecordNo values are 1, 2 and 4, the result is 3.
    /// Returns -1 when every slot is taken, and callers treat any value of 0 or less as "no room".
    /// </summary>
    protected override async Task<int> GetNextAvailableNumber(quadavanDbContext db, int controllerId)
    {
        // Loads only links whose RecordNo is positive and no higher than the SoftTimezone value,
        // so slots above that bound are never counted as used.
        var records = await db.TimezoneHolidayLinks
            .Where(e => e.ControllerId == controllerId && e.RecordNo > 0 && e.RecordNo <= (int)DeviceType.SoftTimezone)
            .ToListAsync();

        for (var i = 1; i <= 99; i++)
        {
            var currRecord = records.FirstOrDefault(e => e.RecordNo == i);

            if (currRecord == null)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Passes true as the second argument only when the filter has non-blank text, so a
    /// whitespace-only filter counts as no filter.
    /// </summary>
    public async Task<int> SelectAll(GetAllWmsCommonsInput input)
    {
        return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
    }

    public async Task DeleteSelectedItems()
    {
        // The handler is attached before any work begins. It therefore runs when the unit of work
        // completes and sends whatever _configMsgs holds at that moment.
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
            await Task.Factory.StartNew(ProcessBatchDeleteBackground, CancellationToken.None);
        };

        // These fields are set here because the deferred handler and the list service run after
        // this method returns and may read them.
        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;

        List<int> regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
        _operatorRegionId = await  _regionsAppService.GetInternalGeneratedRegionAsync((IList<int>)regionIds);

        // Restricts the query to rows flagged Selected that also pass the region permission check
        // in GetAllQuery. At most 5000 ids are handed to the list service per call.
        IQueryable<TimezoneForViewDto> query = await GetAllQuery(new GetAllWmsCommonsInput { OnlySelected = true });

        var list = await query.Select(dev => dev.Id).Take(5000).ToListAsync();
        await _listAppService.StartExecute(list);
    }

    /// <summary>
    /// Sends the collected config messages only if there are any, but sends the audit log in every
    /// case.
    /// </summary>
    async Task ProcessBatchDeleteBackground()
    {
        if (!_configMsgs.IsNullOrEmpty())
        {
            await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
        }

        await SendAuditLog();
    }

    #region Private methods

    /// <summary>
    /// Returns false as soon as one selected controller that is not yet linked to _timezoneId has
    /// no free record slot. Controllers that already hold a link are skipped because they need no
    /// new slot. An empty list returns true.
    /// </summary>
    private async Task<bool> CheckTzAssignmentLimit(List<int> selectedList)
    {
        var tzLinkQuery = _tzLinkRepository.GetAll();
        var deviceQuery = _deviceRepository.GetAll();

        // The join with devices keeps only links whose time zone device still exists. The links
        // are loaded into memory once, so the loop below can test each controller without another
        // query.
        var links = await tzLinkQuery.Join(deviceQuery, link => link.DeviceId, dev => dev.Id,
                (link, dev) => new { link, dev })
            .Where(x => x.link.DeviceId == _timezoneId)
            .Select(x => x.link).ToListAsync();

        foreach (var id in selectedList)
        {
            if (links.Find(item => item.ControllerId == id) != null)
                continue;

            // Each controller gets its own short-lived context, which is disposed at the end of
            // that loop pass.
            using var db = quadavanServiceDbContext.CreateDbContext();
            var nextAvailableNumber = await GetNextAvailableNumber(db, id);

            if (nextAvailableNumber <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Refreshes the operator fields and the login permission, then narrows the base time zone
    /// query by the selection flag, the operator's regions and the name filter. Controller details
    /// come from the device's Parent.
    /// </summary>
    private async Task<IQueryable<TimezoneForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
    {
        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;

        var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
        _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync((IList<int>)regionIds);
        var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);

        // Calls the two-argument overload on the base class, which is a different method from this
        // one.
        var tzQuery = await GetAllQuery(input, false);
        var deviceQuery = _deviceRepository.GetAll();

        // Only time zones of the operator's regions (or of no region) are kept. A blank filter matches
        // every name.
        var linkedQuery = tzQuery.Join(deviceQuery, tz => tz.Id, dev => dev.Id, (tz, dev) => new { tz, dev })
            .Where(x => (!input.OnlySelected || x.tz.Selected)
                && (currentPermission.FullAccess || x.dev.RegionId == null || currentPermission.RegionIds.Contains(x.dev.RegionId.Value))
                && (string.IsNullOrWhiteSpace(input.Filter)
                || (x.tz.Name.Contains(input.Filter))))
            .Select(x => new
            {
                x.tz.Id,
                x.tz.Name,
                Address = x.tz.Address ?? 0,
                AlwaysTimezone = 0,
                ControllerName = x.dev.Parent.Name,
                ModelTypeId = x.dev.Parent.Model,
                SerialNumber = x.dev.Parent.SerialNumber,
                DeviceId = x.dev.Id,
                x.tz.Selected
            });

        // Address arrives here as 0 when the time zone has none. GetAll may later replace it with
        // a controller record number or with null.
        return linkedQuery.Select(x => new TimezoneForViewDto
        {
            Address = x.Address,
            AlwaysTimezone = x.AlwaysTimezone,
            Id = x.Id,
            Name = x.Name,
            ControllerName = x.ControllerName,
            ModelTypeId = x.ModelTypeId,
            SerialNumber = x.SerialNumber,
            Selected = x.Selected,
        });
    }

    #endregion

    public async Task<PagedResultDto<TimezoneForViewDto>> GetAll(GetAllWmsCommonsInput input)
    {
        var query = await GetAllQuery(input);

        // Sorting is a dynamic LINQ string, and an empty or null value falls back to ascending id.
        // The total is counted on the unpaged query, so it reflects every matching row rather than
        // just the current page.
        var pagedAndFilteredRecords = query
            .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
            .PageBy(input);

        var totalCount = await query.CountAsync();

        var results = await pagedAndFilteredRecords.ToListAsync();

        _userId = (int)GetCurrentUser().Id;

        // A LinksControllers map entry for this user means the list is being shown against one
        // controller, whose id is stored in Number.
        var initCheck = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == DeviceMapType.LinksControllers && x.PrimaryId == _userId);
        if (initCheck != null)
        {
            if (initCheck.ItemId == (int)DeviceType.Timezone || initCheck.ItemId == (int)DeviceType.ControllersAssignedTimezones)
            {
                foreach (var item in results)
                {
                    // Runs one query per row on the page. An int column yields 0 when no link
                    // exists, and that case is shown as a null Address.
                    var recNo = await _tzLinkRepository.GetAll()
                        .Where(link => link.DeviceId == item.Id && link.ControllerId == initCheck.Number)
                        .Select(link => link.RecordNo).FirstOrDefaultAsync();

                    item.Address = recNo <= 0 ? null : recNo;
                }
            }
        }

        return new PagedResultDto<TimezoneForViewDto>(
            totalCount,
            results
        );
    }

    /// <summary>
    /// Delegates straight to the list service to set up the assigned list from the given settings.
    /// </summary>
    public async Task InitialiseList(InitListDto initListDto)
    {
        IQueryable<TimezoneForViewDto> query = await GetAllQuery(new GetAllWmsCommonsInput());
        var list = query.Select(dev => dev.Id).Take(200);

        await _listAppService.InitialiseAssignedList(initListDto);
    }

    [HttpPost]
    public async Task<bool> UpdateAssignedController(int tzId)
    {
        // tzId is looked up among devices, because time zones are stored as device rows.
        var ctrl = await _deviceRepository.FirstOrDefaultAsync(tzId);
        if (ctrl == null)
        {
            throw new UserFriendlyException(L("DeviceNotFound"));
        }

        // CheckTzAssignmentLimit reads _timezoneId, so it has to be assigned before that check
        // runs.
        _timezoneId = tzId;
        if (!await CheckTzAssignmentLimit(await _listAppService.GetSelectedList()))
        {
            throw new UserFriendlyException(L("ControllersExceeded"));
        }

        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;

        var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
        _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

        // Config requests and the audit log are sent only when _configMsgs has entries after the
        // unit of work completes. Any exception from either call is logged at Info level and not
        // rethrown.
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                try
                {
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
                    await SendAuditLog();
                }
                catch
                {
                    Logger.Info("Error in calling service in WmsTimezonesAppService.AssignContrller");
                }
            }
        };

        // Returns the base class's result of linking the selected controllers to this time zone.
        return await AssignSelectedItems(tzId, DeviceType.Controller);
    }

    /// <summary>
    /// Sends pending config messages if there are any. Any exception is logged and swallowed.
    /// </summary>
    private async Task ProcessAssignedControllersBackground()
    {
        try
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }
        }
        catch
        {
            Logger.Info("Error in calling service in WmsTimezonesAppService.AssignControllers (BG)");
        }
    }

    /// <summary>
    /// Returns the controllers already linked to input.DeviceId when OnlySelected is true;
    /// otherwise it returns the controllers not yet linked, matched by the filter.
    /// </summary>
    public async Task<PagedResultDto<ControllerDeviceUsageDto>> GetAllControllers(GetControllerLinkInput input)
    {
        _userId = (int)GetCurrentUser().Id;
        _tenantId = AbpSession.TenantId;

        var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
        var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);

        var tzLinkQuery = _tzLinkRepository.GetAll();
        var tzQuery = _deviceRepository.GetAll();
        var deviceQuery = _deviceRepository.GetAll();

        // Each link is joined to its time zone device and to its controller device, and only
        // controllers the operator may see by region are kept.
        var linkedQuery = tzLinkQuery.Join(tzQuery, tzLink => tzLink.DeviceId, tz => tz.Id, (tzLink, tz) => new { tzLink, tz })
           .Join(deviceQuery, tzLinkInst => tzLinkInst.tzLink.ControllerId, dev => dev.Id, (tzLinkInst, dev) => new { tzLinkInst.tzLink, tzLinkInst.tz, dev })
           .Where(link => link.tz.Id == input.DeviceId && (currentPermission.FullAccess || link.dev.RegionId == null || currentPermission.RegionIds.Contains(link.dev.RegionId.Value)))
            .Select(link => new
            {
                link.tzLink.Id,
                link.tzLink.ControllerId,
                ControllerName = link.dev.Name,
                IsGranted = false,
                ModelType = link.dev.Model,
                ModelTypeName = link.dev.Model == (int)PanelModel.AC535 ? "AC525"
                    : link.dev.Model == (int)PanelModel.ACC320 ? "ACCP320C"
                    : link.dev.ModelPartNumber,
                AllDescription = ((link.dev.Name != null ? (link.dev.Model == (int)PanelModel.AC535 ? "AC525" : link.dev.Model == (int)PanelModel.ACC320 ? "ACCP320C" : link.dev.ModelPartNumber) : "xxx") + ", " + link.dev.SerialNumber),
            });

        // Both branches below replace this paged query, so the returned rows are the whole sorted
        // set and totalCount equals their number.
        var pagedAndFilteredRecords = linkedQuery.OrderBy(input.Sorting ?? "id asc")
            .PageBy(input);

        // Holds the ids of controllers already linked to this time zone, which the unassigned
        // branch excludes.
        var assignedList = await linkedQuery.Select(item => item.ControllerId).ToListAsync();

        if (input.OnlySelected)
        {
            // The null-only fallback sorts by controller name. An empty Sorting string is passed
            // through to OrderBy unchanged.
            pagedAndFilteredRecords = linkedQuery
                .OrderBy(input.Sorting ?? "ControllerName asc");
        }
        else
        {
            // Id is 0 because these controllers have no link row yet. The filter matches name,
            // part number or a non-null serial number.
            pagedAndFilteredRecords = deviceQuery
                .Where(controller => controller.Type == DeviceType.Controller && !assignedList.Contains(controller.Id))
                .Where(x => string.IsNullOrWhiteSpace(input.Filter) ||
                            (x.Name.Contains(input.Filter) ||
                            (x.ModelPartNumber.Contains(input.Filter)) ||
                            (x.SerialNumber != null && x.SerialNumber.Contains(input.Filter))))
               .Select(x => new
               {
                   Id = 0,
                   ControllerId = x.Id,
                   ControllerName = x.Name,
                   IsGranted = false,
                   ModelType = x.Model,
                   ModelTypeName = x.Model == (int)PanelModel.AC535 ? "AC525"
                       : x.Model == (int)PanelModel.ACC320 ? "ACCP320C"
                       : x.ModelPartNumber,
                   AllDescription = ((x.Name != null ? (x.Model == (int)PanelModel.AC535 ? "AC525" : x.Model == (int)PanelModel.ACC320 ? "ACCP320C" : x.ModelPartNumber) : "xxx") + ", " + x.SerialNumber),
               })
                .OrderBy(input.Sorting ?? "ControllerName asc");
        }

        var totalCount = await pagedAndFilteredRecords.CountAsync();

        var selected = await pagedAndFilteredRecords.ToListAsync();

        // IsGranted is always false in the result.
        return new PagedResultDto<ControllerDeviceUsageDto>(
            totalCount,
            [.. selected.Select(e => new ControllerDeviceUsageDto
            {
                Id = e.Id,
                ControllerId = e.ControllerId,
                ControllerName = e.ControllerName,
                IsGranted = false,
                ModelType = e.ModelType,
                ModelTypeName = e.ModelTypeName,
                AllDescription = e.AllDescription,
            })]
        );
    }

    /// <summary>
    /// Ignores param and counts with a default input, meaning no filter and no selection
    /// restriction.
    /// </summary>
    protected override async Task<int> GetAllQueryCount<T>(T param)
    {
        var query = await GetAllQuery(new GetAllWmsCommonsInput());
        return await query.CountAsync();
    }

    /// <summary>
    /// Expects param to be a GetAllWmsCommonsInput. Returns up to 5000 ids from the first page,
    /// sorted by name unless Sorting is given.
    /// </summary>
    protected override async Task<IList<int>> GetAllQuery<T>(T param)
    {
        var input = param as GetAllWmsCommonsInput;

        var query = await GetAllQuery(input);
        var sortedRecords = query.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

        var pageInput = new PagedResultRequestDto
        {
            MaxResultCount = 5000,
            SkipCount = 0
        };

        var records = await sortedRecords.PageBy(pageInput).ToListAsync();

        return records.Select(x => x.Id).ToList();
    }
}
