/*
 * Defines the shapes of device commands. CommandAction pairs a ControlCommand with a list of
 * ActionParameter entries, and each entry holds a parameter type, texts, a default, a value, an
 * input length limit and ActionSelect key/value pairs. The derived classes add context:
 * CommandActionJson adds an override permission, SupportCommandInfo adds command text and a
 * permission, and DeviceCommandAction adds the target device uid, the user and an optional tenant.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;
public class ActionSelect
{
    public string KeyText { get; set; }
    public string Value { get; set; }
}

public class ActionParameter
{
    public ActionParameterType ActionParameterType { get; set; }
    public string ResourceText { get; set; }
    public string Value { get; set; }
    public string Default { get; set; }
    public string UnitText { get; set; }
    public string PlaceholderText { get; set; }
    public int MaxInputLength { get; set; }
    public IList<ActionSelect> Selections { get; set; }
}

public class CommandAction
{
    public ControlCommand ControlCommand { get; set; }
    public IList<ActionParameter> ExtraParameters { get; set; }
}

public class CommandActionJson : CommandAction
{
    public string OverridePermission { get; set; }
}

public class SupportCommandInfo : CommandAction
{
    public string CommandText { get; set; }
    public string Permission { get; set; }
}

public class DeviceCommandAction : CommandAction
{
    public string DeviceUid { get; set; }
    public long UserId { get; set; }
    public int? TenantId { get; set; }
    public string CommandText { get; set; }
}
