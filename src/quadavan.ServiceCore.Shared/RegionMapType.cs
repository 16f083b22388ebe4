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
        // Named by the callers (values chosen here; a name for rows the source's
        // writers/readers keep under a member above stands for that member).
        Assignment = SubRegion,
        Both = 7,
        CameraLocation = 8,
        CardHolderRegion = 9,
        CardholderMap = CardHolder,
        Children = 11,
        Default = 12,
        DeviceRegion = Device,
        Egress = EgressDevice,
        EgressRegion = EgressDevice,
        ElementDefaultRole = 16,
        Ingress = IngressDevice,
        IngressRegion = IngressDevice,
        Occupancy = 19,
        OccupancyLimit = 20,
        Region = SubRegion,
        RegionToCardHolder = 22,
        UmsDevice = Device,
        UserRegion = Permission,
        WmsController = Device,
        WmsControllerMap = Device,
        WmsController_Junction = 27,
        WmsController_Perimeter = 28,
        user = Permission,
        SmartTableCctvRegion = 30,
        // Other spellings of the members above, named by the callers.
        Cardholder = CardHolder,
        Devices = Device,
        cardholders = CardHolder,
        device = Device,
    }
}
