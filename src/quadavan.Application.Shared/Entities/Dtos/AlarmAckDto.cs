/*
 * Acknowledgement payload adding response text to an entity id, plus unacknowledged and follow-up
 * alarm counts.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class AlarmAckDto : EntityDto
    {
        public string Response { get; set; }
    }

    public class AlarmCountsDto
    {
        public int UnacknowledgedCount { get; set; }
        public int FollowUpCount { get; set; }
    }
}
