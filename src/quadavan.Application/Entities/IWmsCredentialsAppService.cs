/*
 * Declares the application service for credentials. It offers three paged listings (general, API
 * and per group), selection and bulk delete, and view and edit loads. It also covers card data and
 * formats, cardholder assignment, controller users, pin codes, bulk creation, and lookups of the
 * controllers a credential can access.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface  IWmsCredentialsAppService : IApplicationService
{
    Task<PagedResultDto<CredentialForViewDto>> GetAll(GetWmsCredentialsInput input);
    
    /// <summary>
    /// GetAllForApi and GetAllForGroup return the same CredentialForViewDto pages as GetAll, each
    /// through its own input type.
    /// </summary>
    Task<PagedResultDto<CredentialForViewDto>> GetAllForApi(GetCredentialInput input);

    Task<PagedResultDto<CredentialForViewDto>> GetAllForGroup(GetCredentialInGroupInput input);
    
    /// <summary>
    /// Filters with GetAllWmsCommonsInput, unlike GetAll, which takes GetWmsCredentialsInput.
    /// </summary>
    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    Task<SupportCardFormatsDto> GetSupportCardFormats();
    
    Task<CredentialForViewDto> GetCredentialForView(int id);

    Task<CreateOrEditCredentialDto> GetCredentialForEdit(EntityDto input);

    Task<CardDataDto> GetCardData(GetCardDataDto input);

    Task<int> CreateOrEdit(CreateOrEditCredentialDto input);

    Task AssignCardHolder(CredentialAssignDto input);

    Task Delete(EntityDto input);

    Task<PagedResultDto<ControllerUsersDto>> GetControllerUsers(GetControllerLinkInput input);

    /// <summary>
    /// The pin code group reads a controller code, updates a credential code, and deletes one, each
    /// through its own DTO.
    /// </summary>
    Task<ControllerPinCodeDto> GetControllerPinCode(ControllerPinCodeInput input);

    Task UpdateCredentialPinCode(CredentialPinCodeDto input);

    Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input);

    /// <summary>
    /// Reuses the single-record CreateOrEditCredentialDto but returns no id.
    /// </summary>
    Task BulkCreate(CreateOrEditCredentialDto input);
    
    /// <summary>
    /// Returns a list of ints for one credential id.
    /// </summary>
    Task<IList<int>> GetAccessControllers(int credentialId);

    Task ProcessModifyingPinList(int credentialId);
}
