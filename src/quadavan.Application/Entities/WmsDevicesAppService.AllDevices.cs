/*
 * Returns a sorted, paged list of devices, each with its parent's name, and looks up a device's
 * parent Id. GetAllDevices takes the device query built by PrepareIngreeEgressDevicesQuery from
 * the caller's filter, paging and sorting. It left-joins that query back to the device repository
 * to find each device's parent, then sorts, pages and counts the result. GetControllerId reads the
 * ParentId of a device matched by Id and type, and reports query failures as user-facing errors.
 */
using Abp.Application.Services.Dto;
using Abp.AspNetCore.Mvc.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        public async Task<PagedResultDto<DeviceDto>> GetAllDevices(GetAllCommonsInput input)
        {
            // Filter, paging and sorting are copied from the caller's input, so the prepared query
            // already reflects them.
            var qryServ = await PrepareIngreeEgressDevicesQuery(new ListCommonInput {
                                            Filter = input.Filter, MaxResultCount = input.MaxResultCount,
                                            SkipCount = input.SkipCount, Sorting = input.Sorting });;

            var qryMST = _deviceRepository.GetAll();

            // The join key pairs a Match flag with the parent Id. ParentId 7 gives {true, 7},
            // which matches the device with Id 7. A null ParentId gives Match false, which never
            // equals the true on the parent side, so that device is kept with no parent.
            var qryServFinal = from dev in qryServ
                               join parent in qryMST
                               on new { Match = dev.ParentId != null, ParentId = (int)dev.ParentId }
                               equals new { Match = true, ParentId = parent.Id }
                               into parentJoined
                               from parentSub in parentJoined.DefaultIfEmpty()
                               select new DeviceDto
                               {
                                   ParentId = dev.ParentId,
                                   Type = dev.Type,
                                   Model = dev.Model,
                                   TypeText = string.Format("{0}", dev.Type),
                                   Identity = dev.Identity,
                                   DeviceUid = dev.DeviceUid == null ? string.Empty : dev.DeviceUid,
                                   Address = dev.Address,
                                   Name = dev.Name,
                                   RegionId = dev.RegionId,
                                   SiteId = dev.SiteId,
                                   Enabled = dev.Enabled,
                                   Id = dev.Id,
                                   ExtraInfo = parentSub.Name,
                                   ControllerName = parentSub.Name
                               };
            // Sorting is a dynamic LINQ string; when empty, rows are ordered by Name ascending.
            var sorting = !string.IsNullOrEmpty(input.Sorting) ? input.Sorting : "Name asc";
            var ticketsPage = qryServFinal.OrderBy(sorting).PageBy(input);
            // The count uses the unpaged query, so it is the total number of matching rows, not
            // the page size.
            var totalCount = qryServFinal.Count();

            return new PagedResultDto<DeviceDto>(totalCount, ticketsPage.ToList());
        }

        // Gets the parent controller Id of the device with the given Id and type
        public async Task<int> GetControllerId(int controllerId, DeviceType deviceType)
        {
            List<int> controllers;
            try
            {
                // A null ParentId becomes 0.
                controllers = await _deviceRepository.GetAll()
                                  .Where(controller => (controller.Id == controllerId && controller.Type == deviceType))
                                  .Select(controller => controller.ParentId ?? 0).ToListAsync();
            }
            catch (Exception e)
            {
                throw new UserFriendlyException(L("CantGetCompanyForDevice"), e.Message);
            }
            // When no device matches, FirstOrDefault also yields 0, the same value as a device
            // without a parent.
            return controllers.FirstOrDefault().VerifyResult(L("CantDetectCompanyForDeviceWithUid", controllerId));
        }
    }
}
