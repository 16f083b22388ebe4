/*
 * Declares the application service for alarm responses: paged listing with select-all and bulk
 * delete, plus loading, saving and deleting single records.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsAlarmResponsesAppService 
{
    Task<PagedResultDto<AlarmResponseForViewDto>> GetAll(GetAllWmsCommonsInput input);

    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    Task<AlarmResponseEditDto> GetAlarmResponseForEdit(EntityDto input);

    /// <summary>
    /// Takes the same DTO type that GetAlarmResponseForEdit returns, so a loaded record can be
    /// changed and sent back.
    /// </summary>
    Task<int> CreateOrEdit(AlarmResponseEditDto input);

    Task Delete(EntityDto input);
}
