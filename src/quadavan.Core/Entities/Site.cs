using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    [Table("UmsSite")]
    public class Site : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Contact { get; set; }

        public string Location { get; set; }

        public bool ReadOnly { get; set; }
    }
}
