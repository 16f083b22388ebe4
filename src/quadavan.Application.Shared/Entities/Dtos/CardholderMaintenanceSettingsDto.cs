/*
 * Read and write shapes for cardholder maintenance: an auto-void flag and optional warning and
 * expiry thresholds; the write shape adds a region id.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class CardholderMaintenanceForViewDto
    {
        public bool AutoVoid { get; set; }

        public int? InactivityWarningAfter { get; set; }

        public int? AutoExpireAfter { get; set; }
    }

    public class CreateOrEditCardholderMaintenanceDto
    {
        public bool AutoVoid { get; set; }

        public int? InactivityWarningAfter { get; set; }

        public int? AutoExpireAfter { get; set; }

        public int? RegionId { get; set; }
    }
}
