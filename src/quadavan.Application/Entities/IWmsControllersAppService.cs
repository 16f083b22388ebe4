/*
 * Declares the application service for controllers: activating pending or single controllers, and
 * building region, holiday, timezone and credential group lists. It also gives device listings for
 * holiday, timezone and credential use, and reads model support limits.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public interface IWmsControllersAppService
    {
        Task ActivatePendingControllers(EnrolControllerDto enrollControllerDto);

        Task ActivateSingleController(EnrolControllerDto enrollControllerDto);

        Task InitialiseRegionList(InitListDto initListDto);

        /// <summary>
        /// Update methods here take only a controller id, so the regions, holidays or timezones to
        /// assign are not carried in the call; the matching Initialise methods take an InitListDto.
        /// </summary>
        Task UpdateAssignedRegions(int controllerId);

        Task InitialiseHolidayList(InitListDto initListDto);

        Task UpdateAssignedHolidays(int controllerId);

        Task InitialiseTimezoneList(InitListDto initListDto);

        Task UpdateAssignedTimezones(int controllerId);

        Task InitialiseCredentialGroupList(InitListDto initListDto);

        /// <summary>
        /// Both device listings share the GetWmsDevicesInput filter used by
        /// IWmsDevicesAppService.GetAll.
        /// </summary>
        Task<PagedResultDto<DeviceDto>> GetAllForHolidayAndTimezone(GetWmsDevicesInput input);

        Task<PagedResultDto<DeviceDto>> GetAllForCredential(GetWmsDevicesInput input);
        /// <summary>
        /// Returns the limits for the model of one controller, given by id.
        /// </summary>
        Task<ModelSupportLimitsDto> GetModelSupportLimits(int controllerId);
    }
}
