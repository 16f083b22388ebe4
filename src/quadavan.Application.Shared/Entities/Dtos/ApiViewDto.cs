/*
 * List row for an API entry with identity, alias, UID, name, region, type and status flags.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ApiViewDto : EntityDto
    {
        public string Identity { get; set; }

        public string ApiUid { get; set; }

        public string Name { get; set; }

        public bool Selected { get; set; }


        public int? RegionId { get; set; }

        /// <summary>
        /// Enabled is nullable, so a row may hold no enabled state at all, unlike InProgress.
        /// </summary>
        public bool? Enabled { get; set; }

        public DateTime CreationTime { get; set; }
        public string IdentityAlias { get; set; }
        public int Type { get; set; }

        public bool InProgress { get; set; }
    }
}
