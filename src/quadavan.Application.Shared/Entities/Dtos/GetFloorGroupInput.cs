/*
 * Picks one floor group by controller key and group number.
 */
namespace quadavan.Entities.Dtos
{
    public class GetFloorGroupInput
    {
        public int ControllerId { get; set; }
        public int FloorGroupNo { get; set; }
    }
}
