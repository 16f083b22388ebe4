/*
 * Per-bus reader settings: ProtocolId and BaudRate hold small codes rather than literal values,
 * and EncryptionKey is optional.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class BusConfigData
    {
        public byte BusId { get; set; }   //1..4

        public byte ProtocolId { get; set; } //Wiegand-0 UMS =64

        public byte BaudRate { get; set; }   // 0-435, 1-8138, 2- 10417, 3 - 14706

        public string? EncryptionKey { get; set; } //UMS protocol encryption key
    }
}
