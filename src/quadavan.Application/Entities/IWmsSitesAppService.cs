/*
 * Contract for site management. It lists sites with paging and filters, selects and bulk-deletes
 * them, initialises the list, loads a site for edit, creates or edits it returning an int, deletes
 * it and exports sites to a FileDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsSitesAppService
{
    Task<PagedResultDto<GetSiteForViewDto>> GetAll(GetAllWmsCommonsInput input);

    Task<int> SelectAll(GetAllWmsCommonsInput input);
    Task DeleteSelectedItems();
    Task InitialiseList(InitListDto initListDto);
    Task<CreateOrEditSiteDto> GetSiteForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditSiteDto input);

    Task Delete(EntityDto input);

    Task<FileDto> GetSitesToExcel(GetAllCommonsForExcelInput input);
}
