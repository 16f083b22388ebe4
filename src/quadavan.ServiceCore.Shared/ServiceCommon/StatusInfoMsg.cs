/*
 * Event codes, held as plain integers, for one device uid.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class StatusInfoMsg {
        public string DeviceUid { get; set; }
        public IList<int> EventCodes { get; set; }
    }
}
