/*
 * Declares the application service for automation actions: paged listing and selection filtered by
 * a GetAutomationTrigger input, and single-record edit and delete. It also offers lookups for
 * building an action: commands per command type, devices per command, and extra parameters per
 * device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities;

public interface IWmsAutomationActionsAppService
{
    Task<PagedResultDto<AutomationActionViewDto>> GetAll(GetAutomationTrigger input);

    Task<int> SelectAll(GetAutomationTrigger input);

    Task DeleteSelectedItems();

    Task<CreateOrEditAutomationActionDto> GetAutomationActionForEdit(EntityDto input);

    Task<int> CreateOrEdit(CreateOrEditAutomationActionDto input);

    Task Delete(EntityDto input);
    
    /// <summary>
    /// Lists the commands available for one AutomationActionCommandType.
    /// </summary>
    Task<IList<SupportCommandInfo>> GetActionCommands(AutomationActionCommandType commandType);

    Task<PagedResultDto<DeviceDto>> GetDevicesByCommand(GetDevicesByCommandInput input);
    
    /// <summary>
    /// Unlike the int ids used elsewhere here, the device is named by a string uid, together with
    /// the chosen ControlCommand.
    /// </summary>
    Task<IList<ActionParameter>> GetExtraCommandParametersByDevice(ControlCommand command, string deviceUid);
}
