/*
 * Create-or-edit input for a relay, with a nullable Id and an optional Address and TimezoneNo.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditRelayDto : EntityDto<int?>, IRelayDto
    {
        public int ControllerId { get; set; }
        public int? Address { get; set; }
        /// <summary>
        /// There is no Required here, so null passes, while an empty string fails the one-character
        /// minimum.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public int EventNo { get; set; }

        public int? TimezoneNo { get; set; }

        public bool InactiveDuringTimezone { get; set; }

        public bool Inverted { get; set; }
    }
}
