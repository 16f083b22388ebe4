/*
 * Pairs a device uid with a firmware version string.
 */
namespace quadavan.ServiceCommon {
    public class FirmwareVersionInfoMsg {
        public string DeviceUid { get; set; }
        public string FirmwareVersion { get; set; }
    }
}
