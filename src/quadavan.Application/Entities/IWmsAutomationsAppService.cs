/*
 * Declares the application service for automations: paged listing, select-all, bulk delete, and
 * single-record load, save and delete.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities;

public interface IWmsAutomationsAppService 
{
    Task<PagedResultDto<AutomationViewDto>> GetAll(GetAllWmsCommonsInput input);

    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    /// <summary>
    /// Returns the same DTO type that CreateOrEdit accepts, so a loaded automation can be edited
    /// and sent back.
    /// </summary>
    Task<CreateOrEditAutomationDto> GetAutomationForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditAutomationDto input);

    Task Delete(EntityDto input);
   
}
