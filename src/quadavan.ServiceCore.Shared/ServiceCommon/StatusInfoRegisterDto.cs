/*
 * Status request for device uids plus an optional notify interval.
 */
namespace quadavan.ServiceCommon {
    public class StatusInfoRegisterDto : StatusInfoRequestDto {
        public int? NotifyInterval { get; set; }
    }
}
