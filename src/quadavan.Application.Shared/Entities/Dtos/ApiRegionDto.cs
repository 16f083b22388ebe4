/*
 * Carries a region's view fields for API output, with the same members as RegionDto.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ApiRegionDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool HasSubDevice { get; set; }
        public bool Selected { get; set; }

    }
}
