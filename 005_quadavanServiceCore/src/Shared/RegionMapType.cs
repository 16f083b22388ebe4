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
        // Named by the callers in 011/020 (values chosen here).
        Assignment = 6,
        Both = 7,
        CameraLocation = 8,
        CardHolderRegion = 9,
        CardholderMap = 10,
        Children = 11,
        Default = 12,
        DeviceRegion = 13,
        Egress = 14,
        EgressRegion = 15,
        ElementDefaultRole = 16,
        Ingress = 17,
        IngressRegion = 18,
        Occupancy = 19,
        OccupancyLimit = 20,
        Region = 21,
        RegionToCardHolder = 22,
        UmsDevice = 23,
        UserRegion = 24,
        WmsController = 25,
        WmsControllerMap = 26,
        WmsController_Junction = 27,
        WmsController_Perimeter = 28,
        user = 29,
        SmartTableCctvRegion = 30,
        // Other spellings of the members above, named by the callers in 011/020.
        Cardholder = CardHolder,
        Devices = Device,
        cardholders = CardHolder,
        device = Device,
    }
}
