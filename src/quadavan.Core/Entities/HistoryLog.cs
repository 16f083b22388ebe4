/*
 * Each row records an event with who it concerned (card holder, operator, user number) and where
 * it came from (region, site, controller, device). It also keeps how it shows (display resource,
 * description, priority), stamped with a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// One logged event; EventInfoData holds the event details as JSON.
    /// </summary>
    [Table("UmsHistoryLog")]
    public class HistoryLog : Entity, IHasCreationTime, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        /// <summary>
        /// CreationTime comes from IHasCreationTime and is filled by ABP on insert; DeviceTime
        /// below is a separate nullable time.
        /// </summary>
        public DateTime CreationTime { get; set; }

        public string EventUid { get; set; }

        public DeviceType DeviceType { get; set; }

        public int EventCode { get; set; }

        public string DisplayFormatResx { get; set; }

        public string ParentUid { get; set; }

        public int? UserNumber { get; set; }

        public int? CardHolderId { get; set; }

        public long? OperatorId { get; set; }

        public string EventInfoData { get; set; }

        /// <summary>
        /// RegionId, SiteId and ControllerId are plain nullable ids without navigation properties.
        /// </summary>
        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public int? ControllerId { get; set; }

        public string DeviceName { get; set; }

        public int? DeviceAddress { get; set; }

        public DateTime? DeviceTime { get; set; }

        public string EventDescription { get; set; }

        public int? Priority { get; set; }

        public int? Incident { get; set; }

        public bool OutputToApi { get; set; }
    }
}
