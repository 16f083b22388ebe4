namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(RegionMapType) is SubRegion, so an unset value reads as SubRegion.
    /// </summary>
    public enum RegionMapType
    {
        SubRegion = 0,
        Permission = 1,
        Device = 2,
        CardHolder = 3,
        IngressDevice = 4,
        EgressDevice = 5,
    }
}
