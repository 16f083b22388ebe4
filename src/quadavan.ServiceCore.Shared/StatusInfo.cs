/*
 * Message and request shapes for device status. Filter entries pair an EventCode with resource
 * text and are grouped per DeviceType. Requests name device uids and allowed region ids.
 * Notifications carry a device's event codes as plain ints, unknown card data, swipe-and-show
 * details or a firmware version.
 */
using System;
using System.Collections.Generic;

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
    public IList<int> AllowedRegionIds { get; set; }
}

public class StatusInfoMsg
{
    public string DeviceUid { get; set; }
    public IList<int> EventCodes { get; set; }
}

public class UnknownCardInfoMsg
{
    public string DeviceUid { get; set; }
    public string CardData { get; set; }
}
public class SwipeAndShowInfoMsg
{
    public string DeviceUid { get; set; }
    public int CardholderId { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime DeviceTime { get; set; }
    public string EventDescription { get; set; }
}

/// <summary>
/// These requests build up by inheritance: this class adds an optional NotifyInterval, and
/// RegisterNotificationMsg adds the user and an optional tenant.
/// </summary>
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
