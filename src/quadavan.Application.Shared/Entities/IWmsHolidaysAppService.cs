/*
 * Declares holiday management: paged listing with a filter-based SelectAll and an argument-free
 * DeleteSelectedItems. It also covers edit, save and delete that report through ApiResponse,
 * per-controller holiday assignment, controller listings and list initialisation. Assignment
 * exists both as a direct call and as background variants.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IWmsHolidaysAppService : IApplicationService
    {
        Task<PagedResultDto<HolidayForViewDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no arguments, so the items removed are not named by the caller.
        /// </summary>
        Task DeleteSelectedItems();

        Task<CreateOrEditHolidayDto> GetHolidayForEdit(EntityDto input);

        Task<ApiResponse> CreateOrEdit(CreateOrEditHolidayDto input);
        Task CreateOrUpdateControllerHolidays(ControllerHolidaysForEditDto input);
        Task<ControllerDevicesDto> GetControllerHolidays(EntityDto input);
        Task<ApiResponse> Delete(EntityDto input);
        /// <summary>
        /// The id is nullable here, unlike the other EntityDto inputs in this contract.
        /// </summary>
        Task<IList<ControllerDeviceUsageDto>> GetAllControllerHolidays(EntityDto<int?> input);
        Task<List<UmsDeviceLinkedInput>> GetAssignedControllers(EntityDto input);
        Task InitialiseList(InitListDto initListDto);
        /// <summary>
        /// Takes a bare holiday id and reports the result as a bool.
        /// </summary>
        Task<bool> UpdateAssignedController(int holidayId);
        Task<PagedResultDto<ControllerDeviceUsageDto>> GetAllControllers(GetControllerLinkInput input);

        /// <summary>
        /// The background variants take the acting user id and operator region id as explicit
        /// arguments; the direct CreateOrUpdateControllerHolidays takes only the DTO.
        /// </summary>
        Task AssignSelectedHolidaysToDeviceBackground(ControllerHolidaysForEditDto assignHolidaysDto, int userId, int operatorRegionId);
        Task UnassignSelectedHolidaysToDeviceBackground(ControllerHolidaysForEditDto assignHolidaysDto, int userId, int operatorRegionId);
    }
}
