namespace quadavan.Entities
{
    /// <summary>
    /// Models of a SerialCOM device (Device.Model) that the licence counts tell apart.
    /// </summary>
    public enum HardwareModel : short
    {
        WMP750 = 750,
        WMP860 = 860
    }
}
