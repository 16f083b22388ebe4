/*
 * Message payload with an optional tenant id and a flag telling whether the header changed.
 */
namespace quadavan.ServiceCore.Shared
{
    public class AlarmNotificationMsg
    {
        public int? TenantId { get; set; }
        public bool HeaderChanged { get; set; }
    }
}
