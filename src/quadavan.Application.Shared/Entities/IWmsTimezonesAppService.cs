/*
 * Application service contract for timezone records: paged listing, bulk selection and deletion,
 * editing, and linking timezones to controllers. Because it extends IApplicationService and
 * ITransientDependency, ABP registers it with dependency injection as transient, so each resolve
 * gets a new instance.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace quadavan.Entities
{
    public interface IWmsTimezonesAppService : IApplicationService, ITransientDependency
    {
        Task<PagedResultDto<TimezoneForViewDto>> GetAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes the same filter input as GetAll and returns an int.
        /// </summary>
        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no arguments, so the caller does not pass in which items it deletes.
        /// </summary>
        Task DeleteSelectedItems();

        Task<TimezoneForEditDto> GetTimezoneForEdit(EntityDto input);

        Task<TimezoneForEditDto> GetTimezoneByAddressForEdit(UmsDeviceLinkedInput input);

        /// <summary>
        /// CreateOrEdit and Delete return an ApiResponse, while the other write methods return a
        /// bare Task.
        /// </summary>
        Task<ApiResponse> CreateOrEdit(CreateOrEditTimezoneDto input);

        Task CreateOrUpdateControllerTimezones(ControllerTimezonesForEditDto input);

        Task<ControllerTimezonesDto> GetControllerTimezones(EntityDto input);

        Task<ApiResponse> Delete(EntityDto input);

        /// <summary>
        /// EntityDto&lt;int?&gt; allows the id to be null.
        /// </summary>
        Task<IList<ControllerDeviceUsageDto>> GetAllControllerTimezones(EntityDto<int?> input);

        Task<List<UmsDeviceLinkedInput>> GetAssignedControllers(EntityDto input);

        Task InitialiseList(InitListDto initListDto);

        Task<bool> UpdateAssignedController(int timezoneId);

        Task<PagedResultDto<ControllerDeviceUsageDto>> GetAllControllers(GetControllerLinkInput input);

        /// <summary>
        /// Both background methods take the same ControllerTimezonesForEditDto as
        /// CreateOrUpdateControllerTimezones, plus the user id and the operator's region id as
        /// arguments.
        /// </summary>
        Task AssignSelectedTimezonesToDeviceBackground(ControllerTimezonesForEditDto assignTimezonesDto, int userId, int operatorRegionId);

        Task UnassignSelectedTimezonesToDeviceBackground(ControllerTimezonesForEditDto assignTimezonesDto, int userId, int operatorRegionId);
    }
}
