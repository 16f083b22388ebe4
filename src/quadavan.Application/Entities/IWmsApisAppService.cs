/*
 * Declares the application service for API records: paged listing, select-all, bulk delete, and
 * single-record load, save and delete.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsApisAppService 
{
    Task<PagedResultDto<ApiViewDto>> GetAll(GetApisInput input);

    Task<int> SelectAll(GetApisInput input);

    Task DeleteSelectedItems();

    /// <summary>
    /// Returns the same DTO type that CreateOrEdit accepts, so an edit form can round-trip it.
    /// </summary>
    Task<CreateOrEditApiDto> GetApiForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditApiDto input);

    Task Delete(EntityDto input);
}
