using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// A pending request (send config, device command, ...) for the device DeviceUid.
    /// </summary>
    [Table("UmsRequestQueue")]
    public class RequestQueue : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string DeviceUid { get; set; }

        public short RequestType { get; set; }

        public string RequestInfo { get; set; }
    }
}
