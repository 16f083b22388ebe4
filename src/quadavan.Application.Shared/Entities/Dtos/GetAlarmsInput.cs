/*
 * Paged alarm query with a filter, an optional state and a selected-only flag; it derives from the
 * ABP base, so it lacks the 500-row default.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetAlarmsInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public AlarmState? AlarmState { get; set; }
        public bool OnlySelected { get; set; }
    }
}
