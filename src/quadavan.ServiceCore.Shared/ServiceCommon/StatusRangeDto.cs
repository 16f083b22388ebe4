/*
 * Status range base narrowed to one DeviceType.
 */
namespace quadavan.ServiceCommon {
    public class StatusRangeDto : StatusRangeBaseDto { 
        public DeviceType DeviceType { get; set; }
    }
}
