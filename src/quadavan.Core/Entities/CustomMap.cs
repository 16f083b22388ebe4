using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// General link row: MapType says what PrimaryId and ItemId are (selections of a user, default
    /// credential group of a reader, ...), with optional number, text and dates.
    /// </summary>
    [Table("UmsCustomMap")]
    public class CustomMap : CreationAuditedEntity, IMayHaveTenant
    {
        /// <summary>
        /// Map types of rows that link a reader (PrimaryId) to an item (ItemId); the other map types
        /// are the callers' own enums (MappingType, ...).
        /// </summary>
        public enum CustomMapType
        {
            DefaultCredentialGroup = 11
        }

        public int? TenantId { get; set; }

        public ServiceCore.Shared.MappingType MapType { get; set; }

        public int PrimaryId { get; set; }

        public int ItemId { get; set; }

        public int? Number { get; set; }

        public string Text { get; set; }

        public DateTime? DateTime1 { get; set; }

        public DateTime? DateTime2 { get; set; }
    }
}
