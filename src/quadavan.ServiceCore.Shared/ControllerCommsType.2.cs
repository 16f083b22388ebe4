namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Explicit byte codes; 0xff stands for no link.
/// </summary>
public enum ControllerCommsType
{
    TcpClient = 0x03
    , UltraSync = 0x05
    , NotSpecified = 0xff // does not have communication to controller
}
