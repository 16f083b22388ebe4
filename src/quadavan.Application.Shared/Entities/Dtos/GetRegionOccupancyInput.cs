/*
 * Extends the shared query input from GetAllWmsCommonsInput with the id of a single region.
 */
namespace quadavan.Entities.Dtos
{
    public class GetRegionOccupancyInput : GetAllWmsCommonsInput
    {
        public int RegionId { get; set; }
    }
}
