/*
 * A full-access flag with a list of region ids; UserPermissionDto ties them to a user id.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class UserPermissionInfo {
        public bool FullAccess { get; set; }
        public IList<int> RegionIds { get; set; }
    }

    public class UserPermissionDto : UserPermissionInfo {
        public long UserId { get; set; }
    }
}
