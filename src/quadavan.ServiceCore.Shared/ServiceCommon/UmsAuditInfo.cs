/*
 * Audit record for one change: operator id, event uid, device name and type, optional region,
 * site, tenant and controller ids, the database action type, and a ChangeLog list. It also has
 * free-text extra, response and other info.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    /// <summary>
    /// Old and New are strings, so every field's values are kept as text.
    /// </summary>
    public class ChangeLog {
        public string Field { get; set; }
        public string Old { get; set; }
        public string New { get; set; }
    }

    public class UmsAuditInfo {
        public int OperatorId { get; set; }
        public string EventUid { get; set; }
        public string DeviceName { get; set; }
        public int? RegionId { get; set; }
        public int? SiteId { get; set; }
        public int? TenantId { get; set; }
        public int? ControllerId { get; set; }
        public DeviceType DeviceType { get; set; }
        public DbActionType DbActionType { get; set; }
        public IList<ChangeLog> ChangeLogs { get; set; }
        public string ExtraInfo { get; set; }
        public string ReponseText { get; set; }
        public string OtherInfo { get; set; }
    }
}
