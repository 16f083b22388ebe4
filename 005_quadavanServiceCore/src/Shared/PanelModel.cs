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
        Discovery = 22
    }
}
