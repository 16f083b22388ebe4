/*
 * Maps the UmsAlarmHeader table: one record per alarm, holding its state, optional region and site
 * ids, and an optional parent id. AlarmTransaction rows refer back to it through AlarmHeaderId.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// One alarm of the item AlarmUid; AlarmData holds its reset state as JSON.
    /// </summary>
    [Table("UmsAlarmHeader")]
    public class AlarmHeader : Entity, IHasCreationTime, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public AlarmState AlarmState { get; set; }

        public DateTime CreationTime { get; set; }

        public string AlarmUid { get; set; }

        public int AlarmIndex { get; set; }

        public int Incident { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        /// <summary>
        /// Held as a raw string; no column type or length is set here, so the provider's default
        /// string mapping applies.
        /// </summary>
        public string AlarmData { get; set; }

        public int? ParentId { get; set; }

        public bool PersistentAlarm { get; set; }
    }
}
