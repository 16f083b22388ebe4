namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(MELLALIOMapType) is Cardholder, so an unset value reads as Cardholder.
    /// </summary>
    public enum MELLALIOMapType
    {
        Cardholder = 0,
        UAG = 1
    }
}
