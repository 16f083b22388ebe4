/*
 * Defines transfer shapes. Status-range records pair a controller id with a device-range string
 * and are typed by either DeviceType or ThirtPartyDeviceType. There are API forms of the command
 * and parameter shapes, time zone entries whose info form adds a TzInfoId, and system version and
 * compatibility details.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class StatusRangeBaseDto
{
    public int ControllerId { get; set; }
    public string DeviceRanges { get; set; }
}

public class StatusRangeDto : StatusRangeBaseDto
{
    public DeviceType DeviceType { get; set; }
}

public class ThirtPartyStatusRangeDto : StatusRangeBaseDto
{
    public ThirtPartyDeviceType DeviceType { get; set; }
}

/// <summary>
/// ApiActionParameter mirrors ActionParameter from the device command shapes but has no
/// MaxInputLength. ApiCommandAction and ApiSupportCommandInfo mirror CommandAction and
/// SupportCommandInfo over this type.
/// </summary>
public class ApiActionParameter
{
    public ActionParameterType ActionParameterType { get; set; }
    public string ResourceText { get; set; }
    public string Value { get; set; }
    public string Default { get; set; }
    public string UnitText { get; set; }
    public string PlaceholderText { get; set; }
    public IList<ActionSelect> Selections { get; set; }
}

public class ApiCommandAction
{
    public ControlCommand ControlCommand { get; set; }
    public IList<ApiActionParameter> ExtraParameters { get; set; }
}

public class ApiSupportCommandInfo : ApiCommandAction
{
    public string CommandText { get; set; }
    public string Permission { get; set; }
}

public class SupportTimeZoneDto
{
    public int Id { get; set; }
    public string DisplayName { get; set; }
}

public class SupportTimeZoneInfo : SupportTimeZoneDto
{
    public string TzInfoId { get; set; }
}

public class SystemInfoDto
{
    public string QuadavanVersion { get; set; }
    public string AppShortName { get; set; }
    public string AppDisplayName { get; set; }
    public bool IsCompatible { get; set; }
}
