/*
 * Status range base narrowed to one ThirtPartyDeviceType.
 */
namespace quadavan.ServiceCommon {
    public class ThirtPartyStatusRangeDto : StatusRangeBaseDto {
        public ThirtPartyDeviceType DeviceType { get; set; }
    }
}
