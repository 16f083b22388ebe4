/*
 * Create-or-edit input for a map with a nullable Id, plus LinkMap, a bare pair of map id and
 * description.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditMapDto : EntityDto<int?>
    {
        public string Name { get; set; }
        public int? RegionId { get; set; }
        public int CopyEntityId { get; set; }
    }

    public class LinkMap
    {
        public int MapId { get; set; }
        public string MapDescription { get; set; }
    }
}
