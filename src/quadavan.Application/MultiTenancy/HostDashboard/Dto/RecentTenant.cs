using System;

namespace quadavan.MultiTenancy.HostDashboard.Dto
{
    /// <summary>
    /// A newly created tenant on the host dashboard (TenantToRecentTenantMapper).
    /// </summary>
    public class RecentTenant
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
