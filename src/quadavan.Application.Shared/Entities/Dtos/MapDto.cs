/*
 * Lists a map with its optional region, region name, a Base64 string image and a selection flag.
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
