/*
 * Two activity kinds, numbered by position: LastAccess 0, RegionOccupancy 1.
 */
namespace quadavan.ServiceCommon
{
    public enum ActivityType
    {
        LastAccess,

        RegionOccupancy,
    }
}
