/*
 * Holds status rows keyed by StatusUid, each with its event code, resource text and filter value,
 * stamped with a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// A current status (event code) of the device given by StatusUid.
    /// </summary>
    [Table("UmsDeviceStatus")]
    public class DeviceStatus : Entity, IHasCreationTime, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        /// <summary>
        /// The 100-character cap matches the length of Device.DeviceUid.
        /// </summary>
        [StringLength(100)]
        public string StatusUid { get; set; }

        public int EventCode { get; set; }

        public string ResourceText { get; set; }

        public int StatusFilter { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
