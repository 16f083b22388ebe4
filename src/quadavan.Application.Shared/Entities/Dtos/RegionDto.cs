/*
 * Carries a region's name, notes, a sub-device flag and a selection flag.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class RegionDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool HasSubDevice { get; set; }
        public bool Selected { get; set; }

    }
}
