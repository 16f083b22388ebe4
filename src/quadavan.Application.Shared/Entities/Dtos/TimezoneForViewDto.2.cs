/*
 * Read-side timezone row with an int Id, a Selected flag and an optional Address.
 */
using Abp.Application.Services.Dto;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class TimezoneForViewDto : EntityDto, ITimezoneDto
    {
        public string Name { get; set; }
        public bool Selected { get; set; }

        public int? Address { get; set; }
    }
}
