/*
 * Groups the string keys, timer intervals and status names used for service distribution and
 * licensing, with small property-only classes for licence counts, licence JSON entries,
 * controllers and controller servers. Being const, these values are copied into the code that
 * reads them, so other assemblies pick up a change only after recompiling.
 */
namespace quadavan.Services
{
    public class ServiceDistnConsts
    {
        public const string RegisteredPanelServersKey = "RegisteredPanelServers";
        public const string RegisteredEventServersKey = "RegisteredEventServers";
        public const string RegisteredControllerPrefix = "RegisteredController";
        public const string ControllerInfoPrefix = "ControllerInfo";
        public const string ServiceInProgress = "ServiceInProgress";
        // The names the service distribution code reads these keys under.
        public const string RegisteredPanelServers = RegisteredPanelServersKey;
        /// <summary>
        /// Each alias is bound to its Key or Prefix constant, so editing that source value changes
        /// both names at once.
        /// </summary>
        public const string RegisteredEventServers = RegisteredEventServersKey;
        public const string RegisteredController = RegisteredControllerPrefix;

        // 10 seconds
        public const int KeepAliveInterval = 10000;
        // 50 seconds
        public const int CheckServerInterval = 50000;
        /// <summary>
        /// 2 minutes in 100-nanosecond ticks: 2 × 60 × 1000 × 1000 × 10 = 1,200,000,000.
        /// </summary>
        public const long CheckServerTicks = 2 * 60 * 1000 * 1000 * 10L;

        /// <summary>
        /// Cache key under which the handler stores the raw licence string.
        /// </summary>
        public const string WmsPlusLicenseKey = "Tenant_WmsPlus";
        // 5 minutes
        public const int CheckLicenseInterval = 300000;

        /// <summary>
        /// Shared status string constants.
        /// </summary>
        public const string NotLicensed = "NotLicensed";
        public const string NotRegistered = "NotRegistered";
    }

    internal class LicenseInfo
    {
        public int ControllerLicensedCount { get; set; }
        public int ActiveCount { get; set; }
    }

    internal class LicenseJsonInfo
    {
        public int? TenantId { get; set; }
        public string? Value { get; set; }
    }

    internal class ControllerInfo
    {
        public string? PathKey { get; set; }
        /// <summary>
        /// The null! initializer only silences the nullable warning; a fresh instance still holds
        /// null here until assigned.
        /// </summary>
        public string QName { get; set; } = null!;
    }

    public class ControllerServerInfo
    {
        public int ServerId { get; set; }
        public int Capacity { get; set; }
        public int ActiveCount { get; set; }
        /// <summary>
        /// Nullable, so readers must check it before use; a HashSet keeps each controller id once,
        /// even if added twice.
        /// </summary>
        public HashSet<int>? Controllers { get; set; }
    }
}
