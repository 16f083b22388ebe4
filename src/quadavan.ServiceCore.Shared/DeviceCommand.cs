/*
 * Data shapes for describing and sending device commands. A CommandAction pairs a ControlCommand
 * with ActionParameter entries, and each entry may offer ActionSelect choices. Subclasses add
 * command text and a permission for listing supported commands, an override permission for JSON
 * input, or device, user and tenant targeting for a command sent to one device. The Api types
 * mirror these but have no MaxInputLength and no JsonIgnore aliases. The status range DTOs pair a
 * controller id with a device range string that is typed by a device kind.
 */
namespace quadavan.ServiceCore.Shared;

public class ActionSelect
{
    public string KeyText { get; set; }
    public string Value { get; set; }
}

public class ActionParameter
{
    /// <summary>
    /// This is the name that gets serialised, because the Type alias is JsonIgnore, so JSON carries
    /// only this property.
    /// </summary>
    public ActionParameterType ActionParameterType { get; set; }
    public string ResourceText { get; set; }
    /// <summary>
    /// Held as text; Number reads it back, so "15" gives 15, "True" gives 1 since bool.TryParse
    /// ignores case, and "1.5" or an empty string gives null.
    /// </summary>
    public string Value { get; set; }
    public string Default { get; set; }
    public string UnitText { get; set; }
    public string PlaceholderText { get; set; }
    /// <summary>
    /// Defaults to 0 when not set; ApiActionParameter has no counterpart to it.
    /// </summary>
    public int MaxInputLength { get; set; }

    public IList<ActionSelect> Selections { get; set; }

    /// <summary>
    /// Another name of ActionParameterType.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ActionParameterType Type { get => ActionParameterType; set => ActionParameterType = value; }

    /// <summary>
    /// Another name of Value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text { get => Value; set => Value = value; }

    /// <summary>
    /// Value read as a number the way ControlHelper reads it: an integer, or "true"/"false" as 1/0;
    /// anything else gives null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? Number => int.TryParse(Value, out var number) ? number : bool.TryParse(Value, out var boolValue) ? (boolValue ? 1 : 0) : null;
}

// main info
public class CommandAction
{
    public ControlCommand ControlCommand { get; set; }
    /// <summary>
    /// Nothing here initialises the list, so it is null until assigned.
    /// </summary>
    public IList<ActionParameter> ExtraParameters { get; set; }        
}

public class CommandActionJson: CommandAction
{        
    public string OverridePermission { get; set; }
}

public class SupportCommandInfo : CommandAction
{
    public string CommandText { get; set; }
    public string Permission { get; set; }
}

// action to device
public class DeviceCommandAction : CommandAction
{
    public string DeviceUid { get; set; }
    public long UserId { get; set; }
    public int? TenantId { get; set; }
    public string CommandText { get; set; }
}

/// <summary>
/// ControllerId is paired with a DeviceRanges string whose device kind is set by the subclass:
/// DeviceType or ThirtPartyDeviceType.
/// </summary>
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
/// Same fields as ActionParameter except MaxInputLength, Type, Text and Number.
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
