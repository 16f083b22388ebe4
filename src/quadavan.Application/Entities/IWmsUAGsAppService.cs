/*
 * Contract for UAG management. It lists UAGs with paging, selects and bulk-deletes them, and loads
 * one for view or edit. It creates, edits and deletes UAGs, lists CAGs, and updates assigned
 * access groups for an optional cardholder and UAG.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsUAGsAppService
{
    Task<PagedResultDto<UAGForViewDto>> GetAll(GetAllWmsCommonsInput input);

    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    Task<UAGForViewDto> GetUAGForView(int id);

    Task<UAGForEditDto> GetUAGForEdit(EntityDto input);

    /// <summary>
    /// CreateOrEdit returns a nullable int, so callers must handle a result with no value.
    /// </summary>
    Task<int?> CreateOrEdit(CreateOrEditUAGDto input);

    /// <summary>
    /// Delete returns an ApiResponse rather than a bare Task.
    /// </summary>
    Task<ApiResponse> Delete(EntityDto input);
    Task InitialiseList(InitListDto initListDto);

    Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input);
    Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId);
}
