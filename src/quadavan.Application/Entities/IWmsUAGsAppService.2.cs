/*
 * Declares asynchronous UAG operations: paged listing, view and edit loading by id,
 * create-or-edit, deletion, and reading a related paged list of MELLALIOForViewDto rows.
 */
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.Entities.Dtos;
using quadavan.Dto;


namespace quadavan.Entities
{
    public interface IWmsUAGsAppService
    {
        Task<PagedResultDto<UAGForViewDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no arguments, so the items it deletes are not given in the call.
        /// </summary>
        Task DeleteSelectedItems();

        Task<UAGForViewDto> GetUAGForView(int id);

        Task<UAGForEditDto> GetUAGForEdit(EntityDto input);

        /// <summary>
        /// The id result is nullable, so callers must handle no id coming back.
        /// </summary>
        Task<int?> CreateOrEdit(CreateOrEditUAGDto input);

        /// <summary>
        /// Unlike the other deletions, this one reports back through an ApiResponse.
        /// </summary>
        Task<ApiResponse> Delete(EntityDto input);

        Task InitialiseList(InitListDto initListDto);
        Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input);

        /// <summary>
        /// Both ids are nullable, so callers may pass either as null.
        /// </summary>
        Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId);
    }
}
