/*
 * The list of status filters that belong to one DeviceType.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class TypeStatusFiltersInfo {
        public DeviceType DeviceType { get; set; }
        public IList<StatusFiltersInfo> StatusFilters { get; set; }
    }
}
