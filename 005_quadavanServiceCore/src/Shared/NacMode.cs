namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Backed by short, so every value must stay between -32768 and 32767. default(NacMode) is
    /// Unknown.
    /// </summary>
    public enum NacMode : short
    {
        Unknown = 0,
        Standard = 1,
        Extended_via_IP = 2,
        Direct = 3,
        Standard_8D = 4,
        Extended_8D_via_IP = 5,
        Standard_2D = 6,
        Extended_2D_via_IP = 7

    }
}
