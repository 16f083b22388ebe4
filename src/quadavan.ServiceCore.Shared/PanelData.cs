/*
 * A panel record: identity fields (id, uid, serial, name, address, tenant), type, model and an
 * UltraSync switch, together with every EnrollmentConfig field it inherits.
 */
namespace quadavan.ServiceCore.Shared
{
    public partial class PanelData : EnrollmentConfig
    {
        public int Id { get; set; }
        public string? DeviceUid { get; set; }
        public string? SerialNo { get; set; }
        public string? DeviceName { get; set; }
        public int Address { get; set; }
        public int? TenantId { get; set; }
        public bool? Enabled { get; set; }
        public DeviceType Type { get; set; }
        public PanelModel Model { get; set; }
        public bool UltraSyncEnabled { get; set; }
    }
}
