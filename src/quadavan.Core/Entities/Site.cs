/*
 * A site in UmsSite with its contact and location and two sign-off blocks: one for the party that
 * authorized it and one for the party that received it. Each block has an organization, name,
 * title, signature string and an optional date. FullAuditedEntity adds soft deletion and audit
 * fields.
 */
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

        public string AuthorizedByOrganization { get; set; }

        public string AuthorizedByName { get; set; }

        public string AuthorizedByTitle { get; set; }

        public string AuthorizedBySignature { get; set; }

        /// <summary>
        /// Nullable, so a block that has not been signed keeps no date.
        /// </summary>
        public DateTime? AuthorizedByDate { get; set; }

        public string ReceivedByOrganization { get; set; }

        public string ReceivedByName { get; set; }

        public string ReceivedByTitle { get; set; }

        public string ReceivedBySignature { get; set; }

        public DateTime? ReceivedByDate { get; set; }
    }
}
