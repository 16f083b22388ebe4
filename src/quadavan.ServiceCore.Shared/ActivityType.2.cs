/*
 * Two kinds of activity: LastAccess at 0 and RegionOccupancy at 1.
 */
namespace quadavan.ServiceCore.Shared;

public enum ActivityType
{
    LastAccess,
    RegionOccupancy
}
