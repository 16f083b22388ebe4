/*
 * View row for an alarm response, with selection flags, a region name and a nested
 * AlarmResponseDto.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class AlarmResponseForViewDto : EntityDto, IAlarmResponseDto
    {
        public string ResponseId { get; set; }
        public string Text { get; set; }

        public bool Selected { get; set; }

        public AlarmResponseDto AlarmResponse { get; set; }
        public string RegionName { get; set; }
        public bool AllSelected { get; set; }
    }
}
