/*
 * A batch of devices to import under one controller id, with optional region, site and tenant ids.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ImportDevicesMsg {
        public int ControllerId { get; set; }
        public int? RegionId { get; set; }
        public int? SiteId { get; set; }
        public int? TenantId { get; set; }

        public IList<ImportDevice> ImportDevices { get; set; }
    }
}
