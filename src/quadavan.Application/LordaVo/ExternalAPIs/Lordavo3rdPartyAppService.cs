/*
 * Exposes versioned external API endpoints for reading and changing devices, device statuses,
 * history logs, sites and regions. Each endpoint first awaits the base class's
 * AuthorisationCheckAsync, then usually maps the API-facing input to an internal DTO with
 * ObjectMapper, delegates to one of the six injected application services, and maps the result
 * back to an API DTO. Paged results are rebuilt from the service's TotalCount and its mapped
 * Items. UpdateControllerInfo is the one multi-step method: it loads a device for editing, rejects
 * anything that is not a controller, applies only the supplied fields and saves the whole device
 * back.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.UI;
using Abp.Web.Models;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.DeviceControls;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Service;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.LordaVo.ExternalAPIs
{
    public class Lordavo3rdPartyAppService : ExternalApiAppServiceBase
    {
        /// <summary>
        /// These services are set only in the constructor, and every endpoint below delegates its
        /// real work to one of them.
        /// </summary>
        private readonly IWmsDevicesAppService _wmsDevicesAppService;
        private readonly IDeviceStatusesAppService _wmsDeviceStatusService;
        private readonly IDeviceControlAppService _wmsDeviceControlService;
        private readonly IHistoryLogsAppService _wmsHistoryLogsService;
        private readonly IWmsSitesAppService _wmsSitesAppService;
        private readonly IWmsRegionsAppService _wmsRegionsAppService;
        public Lordavo3rdPartyAppService(IApiServiceManager apiServiceManager,
            IWmsDevicesAppService wmsDevicesAppService,
            IDeviceStatusesAppService wmsDeviceStatusService,
            IDeviceControlAppService wmsDeviceControlService,
            IHistoryLogsAppService wmsHistoryLogsService,
            IWmsSitesAppService wmsSitesAppService,
            IWmsRegionsAppService wmsRegionsAppService) : base(apiServiceManager)
        {
            _wmsDevicesAppService = wmsDevicesAppService;
            _wmsDeviceStatusService = wmsDeviceStatusService;
            _wmsDeviceControlService = wmsDeviceControlService;
            _wmsHistoryLogsService = wmsHistoryLogsService;
            _wmsSitesAppService = wmsSitesAppService;
            _wmsRegionsAppService = wmsRegionsAppService;
        }

        /// <summary>
        /// Unlike most endpoints here, this one has an explicit POST route and reads its input from
        /// the request body.
        /// </summary>
        [ApiVersion("2")]
        [HttpPost]
        [Route("api/v2/services/app/Lordavo3rdParty/GetDevicesForControl")]
        public async Task<PagedResultDto<ApiDeviceControlDto>> GetDevicesForControl(
            [FromBody] GetLordavoDevicesInput input)
        {
            // The check runs before any mapping or service call, so a rejected caller triggers no
            // downstream work.
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);

            var convertedInput = ObjectMapper.Map<GetWmsDevicesForControlInput>(input);
            var devices = await _wmsDevicesAppService.GetDevicesForControl(convertedInput);
            // The total is the service's TotalCount passed through unchanged, so it can exceed the
            // number of mapped Items on this page.
            return new PagedResultDto<ApiDeviceControlDto>(
                devices.TotalCount,
                ObjectMapper.Map<List<ApiDeviceControlDto>>(devices.Items)
            );
        }

        [ApiVersion("2")]
        public async Task<IList<ApiDeviceStatusesDto>> GetDevicesStatus(StatusInfoRequestDto input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            // The request DTO goes to the status service as is, with no mapping step.
            var devicesStatus = await _wmsDeviceStatusService.GetDeviceStatus(input);
            return ObjectMapper.Map<IList<ApiDeviceStatusesDto>>(devicesStatus);
        }

        [ApiVersion("2")]
        public async Task<ApiDeviceStatusesDto> GetDeviceStatusByUid(string uid)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var deviceStatus = await _wmsDeviceStatusService.GetDeviceStatusByUid(uid);
            return ObjectMapper.Map<ApiDeviceStatusesDto>(deviceStatus);
        }

        [ApiVersion("2")]
        public async Task RecallDeviceStatusRange(ThirtPartyStatusRangeDto statusRangeDto)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            // The third-party range DTO is mapped to the internal StatusRangeDto that the control
            // service expects.
            var input= ObjectMapper.Map<StatusRangeDto>(statusRangeDto);
            await _wmsDeviceControlService.RecallDeviceStatusRange(input);
        }

        [ApiVersion("2")]
        public async Task<string> ControlDevice(DeviceCommandAction input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            // The command passes straight through, and the string result of CommonDeviceControl is
            // returned unchanged.
            return await _wmsDeviceControlService.CommonDeviceControl(input);
        }

        [ApiVersion("2")]
        [HttpPost]
        [Route("api/v2/services/app/Lordavo3rdParty/GetHistoryLog")]
        [AbpAuthorize(AppPermissions.Pages_HistoryLogs)]
        public async Task<PagedResultDto<ApiGetHistoryLogForViewDto>> GetHistoryLog([FromBody] GetAllHistoryLogsInput input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            // This overwrites any value the caller sent on its own input object before the object
            // is handed to the history service.
            input.OutputToApi = true;
            var logs = await _wmsHistoryLogsService.GetAll(input,false);
            return new PagedResultDto<ApiGetHistoryLogForViewDto>(
                logs.TotalCount,
                ObjectMapper.Map<List<ApiGetHistoryLogForViewDto>>(logs.Items)
            );
        }

        [ApiVersion("2")]
        [AbpAuthorize(AppPermissions.Pages_Administration_Sites)]
        public async Task<PagedResultDto<ApiGetSiteForViewDto>> GetSites(GetAllWmsCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var sites = await _wmsSitesAppService.GetAll(input);
            return new PagedResultDto<ApiGetSiteForViewDto>(
                sites.TotalCount,
                ObjectMapper.Map<List<ApiGetSiteForViewDto>>(sites.Items)
            );
        }

        [ApiVersion("2")]
        [AbpAuthorize(AppPermissions.Pages_Administration_Regions)]
        public async Task<PagedResultDto<ApiRegionDto>> GetRegions(GetAllWmsCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var regions = await _wmsRegionsAppService.GetAll(input);
            return new PagedResultDto<ApiRegionDto>(
                regions.TotalCount,
                ObjectMapper.Map<List<ApiRegionDto>>(regions.Items)
            );
        }

        [ApiVersion("3")]
        [AbpAuthorize(new string[] { AppPermissions.Pages_Administration_Sites_Create, AppPermissions.Pages_Administration_Sites_Edit })]
        public async Task<int> CreateOrUpdateSite(ApiEditSiteDto input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var siteInput = ObjectMapper.Map<CreateOrEditSiteDto>(input);
            // Returns the int that CreateOrEdit produces for the site.
            return await _wmsSitesAppService.CreateOrEdit(siteInput);
        }

        [ApiVersion("3")]
        [AbpAuthorize(new string[] { AppPermissions.Pages_Administration_Regions_Create, AppPermissions.Pages_Administration_Regions_Edit })]
        public async Task<int> CreateOrUpdateRegion(ApiEditRegionDto input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var regionInput = ObjectMapper.Map<CreateOrEditRegionDto>(input);
            return await _wmsRegionsAppService.CreateOrEdit(regionInput);
        }

        [ApiVersion("3")]
        [HttpPost]
        [AbpAuthorize(AppPermissions.Pages_Controllers_Edit, AppPermissions.Pages_Devices_Edit)]
        public async Task UpdateAssignedRegions(ApiDeviceAssignRegionsDto apiInput)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            var input = ObjectMapper.Map<AssignRegionsDto>(apiInput);
            await _wmsRegionsAppService.UpdateDeviceRegions(input);
        }

        [ApiVersion("3")]
        [HttpPost]
        [AbpAuthorize(AppPermissions.Pages_Controllers_Edit)]
        public async Task UpdateControllerInfo(UpdateControllerInfoDto input)
        {
            await AuthorisationCheckAsync(ApiType.ApiReadOnly);
            // The controller id is wrapped in an EntityDto so the normal device-for-edit lookup
            // can be reused.
            var deviceWithRights = await _wmsDevicesAppService.GetDeviceForEdit(new EntityDto(input.ControllerId));
            // A missing result, a missing device, or a device of any other type all end in the
            // same error, so passing the id of a non-controller device looks like a missing
            // record.
            if (deviceWithRights?.Device == null || deviceWithRights.Device?.Type != DeviceType.Controller)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }

            var device = deviceWithRights.Device;
            // The flag is set on the loaded edit DTO itself, so it travels with the device into
            // CreateOrEdit below.
            device.SkipConfigDataUpdate = true;

            // A null name keeps the stored name, but an empty string still overwrites it.
            if (input.Name != null)
                device.Name = input.Name;
            // An absent SiteId keeps the current site, so this endpoint cannot clear a
            // controller's site.
            if (input.SiteId.HasValue)
                device.SiteId = input.SiteId.Value;

            // The whole loaded device is saved, so fields not touched above are written back
            // exactly as they were loaded.
            await _wmsDevicesAppService.CreateOrEdit(device);
        }
    }
}
