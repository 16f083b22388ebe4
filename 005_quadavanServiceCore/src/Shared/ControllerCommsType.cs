namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// No member is 0, so default(ControllerCommsType) has no name. NotSpecified is 255.
    /// </summary>
    public enum ControllerCommsType
    {
        TcpClient = 3,
        UltraSync = 5,
        NotSpecified = 255
    }
}
