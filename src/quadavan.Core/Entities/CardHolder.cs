using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    [Table("UmsCardHolder")]
    public partial class CardHolder : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string PanelUserName { get; set; }

        public string EmployeeId { get; set; }

        public string Email { get; set; }

        public string CompanyName { get; set; }

        public string Title { get; set; }

        public string WebPassword { get; set; }

        public DateTime? ExpireDate { get; set; }

        public int? DepartmentId { get; set; }

        [ForeignKey(nameof(DepartmentId))]
        public Department Department { get; set; }

        public int? RegionId { get; set; }

        public int? UAGId { get; set; }

        public bool? UAGLinked { get; set; }

        public bool? InactivityExempted { get; set; }

        public ICollection<WmsCredential> Credentials { get; set; }

        public PersonType PersonType { get; set; }

        /// <summary>
        /// Priority of the cardholder's events and the event category (EventCategory.Id) whose
        /// message they carry; a cardholder read from a panel takes them from the tenant's user
        /// event translation (RetrieveUserConfig).
        /// </summary>
        public int? PriorityLevel { get; set; }

        public int? PriorityMessageId { get; set; }

        public string Remarks { get; set; }
    }
}
