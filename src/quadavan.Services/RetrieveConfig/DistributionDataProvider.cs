using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// The priority and message a tenant gives to its users' events.
    /// </summary>
    public class UserEventTranslation
    {
        public int? PriorityLevel { get; set; }
        public int? PriorityMessageId { get; set; }
    }

    /// <summary>
    /// Data the services read from what the web host distributes to the database.
    /// </summary>
    public class DistributionDataProvider
    {
        private static readonly Lazy<DistributionDataProvider> _lazy = new(() => new DistributionDataProvider());

        public static DistributionDataProvider Instance => _lazy.Value;

        private DistributionDataProvider()
        {
        }

        /// <summary>
        /// The tenant's event category of the user event (UserAdded): its priority, and the category
        /// itself as the message; null when the tenant has none.
        /// </summary>
        public UserEventTranslation GetUserEventTranslation(int? tenantId)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            return db.EventCategories
                .Where(x => x.TenantId == tenantId && x.EventCode == EventCode.UserAdded)
                .OrderBy(x => x.Id)
                .Select(x => new UserEventTranslation { PriorityLevel = x.Priority, PriorityMessageId = x.Id })
                .FirstOrDefault();
        }
    }
}
