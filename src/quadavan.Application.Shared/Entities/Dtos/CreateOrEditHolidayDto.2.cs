/*
 * Create-or-edit input for a holiday; its Id is nullable through EntityDto<int?>.
 */
using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditHolidayDto : EntityDto<int?>, IHolidayDto
    {
        /// <summary>
        /// Without Required, a null Name passes, but an empty string fails the minimum of one
        /// character.
        /// </summary>
        [StringLength(255, MinimumLength = 1)]
        public string Name { get; set; }
        public int? Address { get; set; }
        public int? PanelId { get; set; }
        public int? RegionId { get; set; }

        /// <summary>
        /// Left unset, this stays DateTime.MinValue, not null.
        /// </summary>
        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public byte HolidayTypes { get; set; }

        public byte HolidayFlags { get; set; }
        public int CopyEntityId { get; set; }
    }
}
