/*
 * Declares the application service for credential groups: paged listing, with a variant that
 * includes pin-only groups, plus selection, bulk delete and single-group edit and delete. It also
 * handles custom formats and lists the credentials assigned to a group.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsCredGroupsAppService
{
    Task<PagedResultDto<CredGroupForViewDto>> GetAll(GetAllWmsCommonsInput input);
    
    /// <summary>
    /// Same input and output types as GetAll; only the set of groups returned differs.
    /// </summary>
    Task<PagedResultDto<CredGroupForViewDto>> GetAllIncludePinOnly(GetAllWmsCommonsInput input);

    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    Task<CreateOrEditCredGroupDto> GetCredentialGroupForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditCredGroupDto input);

    Task Delete(EntityDto input);

    /// <summary>
    /// Custom formats have their own load, save and delete trio, mirroring the one for groups.
    /// </summary>
    Task<CreateOrEditCustomFormatDto> GetCustomFormatForEdit(EntityDto input);

    Task<int> CreateOrEditCustomFormat(CreateOrEditCustomFormatDto input);

    Task DeleteCustomFormat(EntityDto input);
    
    /// <summary>
    /// Returns credential DTOs, not group DTOs, filtered through a ListCommonInput.
    /// </summary>
    Task<PagedResultDto<CredentialForViewDto>> GetAssignedList(ListCommonInput input);
}
