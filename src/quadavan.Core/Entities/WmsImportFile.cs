using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// The record of one import run (the card holder CSV import writes one per run): where its log is kept.
    /// </summary>
    [Table("UmsImportFile")]
    public class WmsImportFile : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Path { get; set; }

        public string ObjectName { get; set; }

        public WmsImportTypes Type { get; set; }

        public ImportSources Source { get; set; }

        public int CreatedByUserId { get; set; }
    }

    public enum WmsImportTypes
    {
        Cardholders = 0
    }

    public enum ImportSources
    {
        Admin = 0
    }
}
