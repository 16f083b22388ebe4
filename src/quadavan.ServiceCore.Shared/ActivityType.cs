namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(ActivityType) is LastAccess, so an unset value reads as LastAccess.
    /// </summary>
    public enum ActivityType
    {
        LastAccess = 0,
        RegionOccupancy = 1,
        // Named by the callers (values chosen here).
        CardholderAccess = 2,
        InRegion = 3,
        NotSpecified = 4,
        VehicleRegion = 5,
    }
}
