/*
 * Status messages. StatusFiltersInfo pairs an EventCode with display text, and
 * TypeStatusFiltersInfo groups these per DeviceType. Requests name device UIDs; the register DTO
 * adds an optional notify interval, and RegisterNotificationMsg adds the user and an optional
 * tenant. StatusInfoMsg returns a device's event codes as ints, and FirmwareVersionInfoMsg returns
 * its firmware version.
 */
namespace quadavan.ServiceCore.Shared;

public class StatusFiltersInfo
{
    public EventCode StatusFilter { get; set; }
    public string ResourceText { get; set; }
}

public class TypeStatusFiltersInfo
{
    public DeviceType DeviceType { get; set; }
    public IList<StatusFiltersInfo> StatusFilters { get; set; }
}

public class StatusInfoRequestDto
{
    public IList<string> DeviceUids { get; set; }
}

public class StatusInfoMsg
{
    public string DeviceUid { get; set; }
    public IList<int> EventCodes { get; set; }
}

public class StatusInfoRegisterDto : StatusInfoRequestDto
{
    public int? NotifyInterval { get; set; }
}

public class RegisterNotificationMsg : StatusInfoRegisterDto
{
    public long UserId { get; set; }
    public int? TenantId { get; set; }
}

public class FirmwareVersionInfoMsg
{
    public string DeviceUid { get; set; }
    public string FirmwareVersion { get; set; }
}
