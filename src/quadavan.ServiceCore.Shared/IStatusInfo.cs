/*
 * Status record shape: device id, event code, resource text, optional tenant.
 */
namespace quadavan.ServiceCore.Shared
{
	public interface IStatusInfo
	{
		string DeviceUid { get; set; }
		EventCode EventCode { get; set; }
		string ResourceText { get; set; }
		int? TenantId { get; set; }
	}
}
