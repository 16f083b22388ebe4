/*
 * Declares the application service for automation triggers: paged listing, selection and bulk
 * delete, single-trigger edit and delete, and a listing of default events.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsAutomationTriggersAppService
{
    Task<PagedResultDto<AutomationTriggerViewDto>> GetAll(GetAutomationTrigger input);

    Task<int> SelectAll(GetAutomationTrigger input);

    Task DeleteSelectedItems();

    Task<CreateOrEditAutomationTriggerDto> GetTriggerForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditAutomationTriggerDto input);

    Task Delete(EntityDto input);

    /// <summary>
    /// Has the same signature as GetAllDefaultEvents on IWmsEventCatAppService.
    /// </summary>
    Task<PagedResultDto<AutomationEventDto>> GetAllDefaultEvents(GetAllWmsCommonsInput input);
}
