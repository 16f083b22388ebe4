using System;
using Abp.Application.Services.Dto;

namespace quadavan.MultiTenancy.Dto
{
    /// <summary>
    /// A tenant as the edit form holds it (TenantToTenantEditDtoMapper / TenantEditDtoToTenantMapper).
    /// </summary>
    public class TenantEditDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public string ConnectionString { get; set; }

        public int? EditionId { get; set; }

        public bool IsActive { get; set; }

        public DateTime? SubscriptionEndDateUtc { get; set; }

        public bool IsInTrialPeriod { get; set; }
    }

    /// <summary>
    /// A row of the tenant list (TenantToTenantListDtoMapper; EditionDisplayName is the edition's display name).
    /// </summary>
    public class TenantListDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public string EditionDisplayName { get; set; }

        public string ConnectionString { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime? SubscriptionEndDateUtc { get; set; }

        public int? EditionId { get; set; }

        public bool IsInTrialPeriod { get; set; }
    }
}
