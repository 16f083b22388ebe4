/*
 * Declares the application service for records shown as MELLALIO DTOs. It offers paged listing and
 * selection filtered by controller, view and edit loads, and saving through either CreateOrEdit or
 * a separate wizard path.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public interface IWmsCAGsAppService : IApplicationService
    {
        Task<PagedResultDto<MELLALIOForViewDto>> GetAll(GetControllerCommonsInput input);

        Task<int> SelectAll(GetControllerCommonsInput input);

        Task DeleteSelectedItems();

        Task<MELLALIOForViewDto> GetMELLALIOForView(int id);

        Task<CreateOrEditMELLALIODto> GetMELLALIOForEdit(EntityDto input);

        Task<int> CreateOrEdit(CreateOrEditMELLALIODto input);

        /// <summary>
        /// A separate creation path with its own input DTO, returning an int like CreateOrEdit.
        /// </summary>
        Task<int> WizardCreate(WizardCreateMELLALIODto input);

        /// <summary>
        /// The only Delete in these services that returns an ApiResponse rather than a plain Task.
        /// </summary>
        Task<ApiResponse> Delete(EntityDto input);
    }
}
