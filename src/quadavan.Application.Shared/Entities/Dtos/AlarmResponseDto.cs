using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>An alarm response text as the alarm response list shows it (WmsAlarmResponsesAppService.GetAll).</summary>
    public class AlarmResponseDto : EntityDto
    {
        public string ResponseId { get; set; }

        public string Text { get; set; }

        public int? RegionId { get; set; }
    }
}
