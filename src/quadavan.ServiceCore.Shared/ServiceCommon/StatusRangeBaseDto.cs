/*
 * A controller id with its device ranges held in one string.
 */
namespace quadavan.ServiceCommon {
    public class StatusRangeBaseDto {
        public int ControllerId { get; set; }
        public string DeviceRanges { get; set; }
    }
}
