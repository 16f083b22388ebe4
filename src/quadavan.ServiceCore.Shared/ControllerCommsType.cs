namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// No member is 0, so default(ControllerCommsType) has no name. NotSpecified is 255.
    /// </summary>
    public enum ControllerCommsType
    {
        TcpClient = 3,
        UltraSync = 5,
        NotSpecified = 255,
        // Named by the callers (values chosen here).
        Halted = 6,
        Inhibited = 7,
        Okdio = 8,
        UltraSyncPlus = 9,
        WmsSmartAcu = 10,
    }
}
