namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(ActivityType) is LastAccess, so an unset value reads as LastAccess.
    /// </summary>
    public enum ActivityType
    {
        LastAccess = 0,
        RegionOccupancy = 1
    }
}
