/*
 * Declares the application service for alarms: paged listing and selection, loading and deleting
 * single alarms, deleting all or the selected ones, and acknowledging either one alarm or the
 * selection. No create method is declared; GetAlarmCounts returns summary counts.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public interface IWmsAlarmsAppService
    {
        Task<PagedResultDto<AlarmViewDto>> GetAll(GetAlarmsInput input);

        Task<int> SelectAll(GetAlarmsInput input);

        Task<AlarmEditDto> GetAlarmForEdit(EntityDto input);

        Task Delete(EntityDto input);

        Task DeleteAll();

        Task DeleteSelectedItems();

        Task AckAlarm(AlarmAckDto input);

        Task AckSelectedItems(AlarmAckDto input);

        Task<AlarmCountsDto> GetAlarmCounts();
    }
}
