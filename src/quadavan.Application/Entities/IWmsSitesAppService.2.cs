/*
 * Declares asynchronous site operations. Paged reads and the int-returning SelectAll share
 * GetAllWmsCommonsInput, edits go through CreateOrEditSiteDto, and GetSitesToExcel yields a
 * FileDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public interface IWmsSitesAppService
    {
        Task<PagedResultDto<GetSiteForViewDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no input, so the items it acts on are not passed in this call itself.
        /// </summary>
        Task DeleteSelectedItems();
        Task InitialiseList(InitListDto initListDto);

        Task<CreateOrEditSiteDto> GetSiteForEdit(EntityDto input);

        Task<int> CreateOrEdit(CreateOrEditSiteDto input);

        Task Delete(EntityDto input);

        Task<FileDto> GetSitesToExcel(GetAllCommonsForExcelInput input);

    }
}
