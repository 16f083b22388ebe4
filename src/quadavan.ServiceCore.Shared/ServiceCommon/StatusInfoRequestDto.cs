/*
 * The list of device uids whose status is requested.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class StatusInfoRequestDto {
        public IList<string> DeviceUids { get; set; }
    }
}
