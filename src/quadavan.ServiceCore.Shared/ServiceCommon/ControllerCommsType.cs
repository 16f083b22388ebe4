/*
 * Explicit comms codes 3 and 5, with 255 for NotSpecified.
 */
namespace quadavan.ServiceCommon
{
    public enum ControllerCommsType
    {
        TcpClient = 3,
        UltraSync = 5,
        NotSpecified = 255
    }
}
