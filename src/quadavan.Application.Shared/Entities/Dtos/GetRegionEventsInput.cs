/*
 * Narrows GetAllWmsCommonsInput to the events of one region key.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetRegionEventsInput : GetAllWmsCommonsInput
    {
        public int RegionId { get; set; }

    }
}
