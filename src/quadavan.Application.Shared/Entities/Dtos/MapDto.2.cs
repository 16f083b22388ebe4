/*
 * Map row for display that pairs RegionId with RegionName and carries the image as Base64 text
 * together with a Selected flag.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class MapDto : EntityDto
    {
        public string Name { get; set; }

        public int? RegionId { get; set; }

        public string RegionName { get; set; }
        public string Base64Image { get; set; }
        public bool Selected { get; set; }
    }
}
