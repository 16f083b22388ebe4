/*
 * Plain mutable data holder with no behaviour: long time values, flags, device uid collections and
 * an optional tenant id.
 */
namespace quadavan.Services;

internal class NotificationInfo
{
   public long LastNotified { get; set; }
   public long TimeRegistered { get; set; }

   public long NotifyInternal { get; set; }
   public bool HasStatusChanged { get; set; }
   public HashSet<string> StatusChangedDevices { get; set; }
   public List<string> RegisteredDevices { get; set; }
   public bool DashboardDevices { get; set; }

   public int? TenantId { get; set; }
}
