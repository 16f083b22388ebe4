namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Values are not consecutive, and digits in names are not values; for example, NAC_1066 is 18.
    /// </summary>
    public enum PanelModel
    {
        Unknown = 0,
        V8 = 10,
        C10 = 16,
        LE = 17,
        NAC_1066 = 18,
        ChPlus = 19,
        NAC_1067 = 20,
        LEPlus = 21,
        Discovery = 22,

        /// <summary>
        /// The network access controller names TcUtility reads are the two NAC models.
        /// HONEYWELL_SERIES_B is a model no panel of this product reports.
        /// </summary>
        NETWORK_ACCESS_CONTROLLER = NAC_1066,
        NETWORK_ACCESS_CONTROLLER_TSLINK = NAC_1067,
        HONEYWELL_SERIES_B = 100,
    }
}
