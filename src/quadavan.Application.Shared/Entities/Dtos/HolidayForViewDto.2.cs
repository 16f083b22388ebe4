/*
 * Read-side holiday row; unlike CreateOrEditHolidayDto, its Id is a plain int, it has no panel,
 * region or copy fields, and it adds Selected.
 */
using Abp.Application.Services.Dto;
using System;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class HolidayForViewDto : EntityDto, IHolidayDto
    {
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public byte HolidayTypes { get; set; }
        public byte HolidayFlags { get; set; }
        public bool Selected { get; set; }
        public int? Address { get; set; }
    }
}
