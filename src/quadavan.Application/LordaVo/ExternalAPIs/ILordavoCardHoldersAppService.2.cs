/*
 * Declares an asynchronous API over cardholders, photos, departments, UAGs, credentials,
 * credential groups, PIN codes and credential controllers. Listings return PagedResultDto pages,
 * and create-or-update calls return an int. ITransientDependency makes ABP register
 * implementations as transient.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;

namespace quadavan.LordaVo.ExternalAPIs
{
    public interface ILordavoCardHoldersAppService:IApplicationService,ITransientDependency
    {
        Task<PagedResultDto<ApiCardholderSummaryDto>> GetCardholders(GetAllCommonsInput input);
        Task<ApiCardHolderEdit> GetCardHolderData(EntityDto input);
        /// <summary>
        /// The input type is CardHolderEdit, while GetCardHolderData returns ApiCardHolderEdit, so
        /// reads and writes use different shapes.
        /// </summary>
        Task<int> CreateOrUpdateCardholder(CardHolderEdit  input);
        Task Delete(EntityDto input);
        Task AddOrUpdatePhoto(PhotoDto input);
        Task DeletePhoto(EntityDto input);
        /// <summary>
        /// This listing alone takes GetAllWmsCommonsInput; the other paged listings take
        /// GetAllCommonsInput or their own input types.
        /// </summary>
        Task<PagedResultDto<ApiDepartmentForViewDto>> GetDepartments(GetAllWmsCommonsInput input);
        Task<PagedResultDto<ApiUAGForViewDto>> GetUAGs(GetAllCommonsInput input);
        Task<PagedResultDto<ApiCredentialForViewDto>> GetCredentials(GetCredentialInput input);
        Task<PagedResultDto<ApiCredGroupForViewDto>> GetCredentialGroups(GetAllCommonsInput input);

        Task<ApiCreateOrEditCredentialDto> GetCredentialData(EntityDto input);
        /// <summary>
        /// Reads and writes share ApiCreateOrEditCredentialDto, unlike the cardholder pair.
        /// </summary>
        Task<int> CreateOrUpdateCredential(ApiCreateOrEditCredentialDto input);
        Task DeleteCredential(EntityDto input);

        Task UpdateCredentialPinCode(CredentialPinCodeDto input);

        /// <summary>
        /// Deleting a PIN takes its own DTO rather than an EntityDto.
        /// </summary>
        Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input);

        Task<PagedResultDto<ApiDeviceDto>> GetCredentialControllers(GetCredentialControllersInput input);
    }
}
