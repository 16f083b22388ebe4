/*
 * Declares the application service for cardholders. Besides paged listing, selection and
 * single-record edit and delete, it manages access groups, credentials, photos, notes, card print
 * previews and credential pin codes. Several lists are prepared by InitialiseList or
 * InitialisePinList, which take an InitListDto or a credential id.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public interface IWmsCardHoldersAppService
    {
        Task<PagedResultDto<CardHolderForViewDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        Task DeleteSelectedItems();

        Task InitialiseList(InitListDto initListDto);

        Task<int> GetControllerAccessCount(int cardholderId);

        /// <summary>
        /// Returns the same MELLALIOForViewDto pages as IWmsCAGsAppService.GetAll, but filtered
        /// through GetAllWmsCommonsInput.
        /// </summary>
        Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input);

        Task UnlinkUAGList(int cardholderId);

        /// <summary>
        /// Both ids are nullable, so the call can be made with either or both missing.
        /// </summary>
        Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId);

        Task<PagedResultDto<CredentialForViewDto>> GetAllCredentails(GetCredentialInput input);

        Task<CardHolderForEditDto> GetCardHolderForEdit(EntityDto input);

        Task<int> CreateOrEdit(CreateOrEditCardHolderDto input);

        Task Delete(EntityDto input);

        Task AddOrUpdatePhoto(PhotoDto input);

        Task DeletePhoto(EntityDto input);

        Task<int> CreateUAG(CreateOrEditUAGDto input);

        Task AddOrUpdateNotes(BlobDto input);

        /// <summary>
        /// Returns a PhotoIdDesignDto, the same type IWmsDepartmentsAppService edits through its
        /// photo ID design methods.
        /// </summary>
        Task<PhotoIdDesignDto> GetPrintCardPreview(EntityDto input);
        
        /// <summary>
        /// Pin code members work per credential: one reads a code, one sets a controller code, and
        /// one prepares the pin list for a credential id.
        /// </summary>
        Task<GetCredentialPinCodeOutput> GetCredentialPinCode(GetCredentialPinCodeInput input);
        
        Task SetControllerPinCode(SetControllerPinCodeInput input);
        
        Task InitialisePinList(int credentialId);
    }
}
