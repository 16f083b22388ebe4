/*
 * Alarm response edit payload with a nullable id. ResponseId is required and must be 1 to 100
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class AlarmResponseEditDto : EntityDto<int?>, IAlarmResponseDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string ResponseId { get; set; }

        /// <summary>
        /// Text has no Required attribute, so null passes validation; a value that is given must be
        /// 1 to 1024 characters.
        /// </summary>
        [StringLength(1024, MinimumLength = 1)]
        public string Text { get; set; }

        public int CopyEntityId { get; set; }
        public int? RegionId { get; set; }
    }
}
