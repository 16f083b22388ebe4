/*
 * One row of operator settings for a user, stored in UmsOperator and scoped to a tenant through
 * IMayHaveTenant, with the creation time and creator added by CreationAuditedEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    /// <summary>
    /// Operator preferences of a user (UserId).
    /// </summary>
    [Table("UmsOperator")]
    public class Operator : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public bool IsExternalAPI { get; set; }

        public int AlarmSnoozeTimeout { get; set; }

        public AlarmSound AlarmSoundPreference { get; set; }

        public bool EmailOnEvent { get; set; }

        public bool HideQuickStartGuide { get; set; }

        /// <summary>
        /// DefaultMapId is a non-nullable int, so a row always holds a number here, 0 for an object
        /// whose value was never set.
        /// </summary>
        public int DefaultMapId { get; set; }

        public bool DisableOverrideAlarm { get; set; }
    }
}
