/*
 * ABP application service contract for an external API over cardholders and their related records.
 * It pages and edits cardholders and their photos, departments and their custom fields, UAGs,
 * credentials and credential groups, credential pin codes and credential controllers. Each
 * create-or-update method returns an int.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.LordaVo.ExternalAPIs;

public interface ILordavoCardHoldersAppService :
    IApplicationService
{
    Task<PagedResultDto<ApiCardholderSummaryDto>> GetCardholders(GetAllCommonsInput input);
    Task<ApiCardHolderEdit> GetCardHolderData(EntityDto input);
    /// <summary>
    /// There are two CreateOrUpdateCardholder overloads. The compiler picks one by the argument's
    /// static type, CardHolderEdit or ApiCardHolderEdit.
    /// </summary>
    Task<int> CreateOrUpdateCardholder(CardHolderEdit input);
    Task<int> CreateOrUpdateCardholder(ApiCardHolderEdit input);
    Task Delete(EntityDto input);
    Task AddOrUpdatePhoto(PhotoDto input);
    Task DeletePhoto(EntityDto input);
    /// <summary>
    /// GetDepartments is overloaded the same way. Passing a GetAllWmsCommonsInputV3 selects the
    /// overload that returns the V3 department DTOs.
    /// </summary>
    Task<PagedResultDto<ApiDepartmentForViewDto>> GetDepartments(GetAllWmsCommonsInput input);
    Task<PagedResultDto<ApiDepartmentForViewDtoV3>> GetDepartments(GetAllWmsCommonsInputV3 input);
    Task<int> CreateOrUpdateDepartment(ApiDepartmentEditDto input);
    /// <summary>
    /// Assign and unassign both take the same AssignCustomFieldsDto shape.
    /// </summary>
    Task AssignDepartmentCustomFields(AssignCustomFieldsDto input);
    Task UnassignDepartmentCustomFields(AssignCustomFieldsDto input);
    Task<PagedResultDto<ApiUAGForViewDto>> GetUAGs(GetAllCommonsInput input);
    Task<PagedResultDto<ApiCredentialForViewDto>> GetCredentials(GetCredentialInput input);
    Task<PagedResultDto<ApiCredGroupForViewDto>> GetCredentialGroups(GetAllCommonsInput input);
    Task<ApiCreateOrEditCredentialDto> GetCredentialData(EntityDto input);
    Task<int> CreateOrUpdateCredential(ApiCreateOrEditCredentialDto input);
    Task DeleteCredential(EntityDto input);
    Task UpdateCredentialPinCode(CredentialPinCodeDto input);
    /// <summary>
    /// Deleting a pin code takes its own DTO, not an EntityDto.
    /// </summary>
    Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input);
    Task<PagedResultDto<ApiDeviceDto>> GetCredentialControllers(GetCredentialControllersInput input);

    Task<PagedResultDto<ApiCustomFieldDto>> GetCustomFields(GetAllWmsCommonsInput input);
}
