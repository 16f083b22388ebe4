/*
 * Reads typed values out of lists of action parameters and supports device-command handling.
 * ParseParameter takes the first parameter of the requested type and falls back to its Default
 * when Value is null. The number and date parsers build on it, and dates are converted to UTC and,
 * optionally, into a named time zone. The class also builds the uid for a controller send/retrieve
 * request, checks commands and device types against fixed lists, and turns an amount plus a unit
 * name into a TimeSpan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCore.Shared;

public static class ControlHelper
{
    /// <summary>
    /// Accepts an integer string, or a boolean string mapped to 1 or 0 (bool.TryParse ignores
    /// case). Anything else, including null, yields null.
    /// </summary>
    private static int? ParseParameterNumber(string? stringValue)
    {
        int? number = null;
        if (stringValue != null)
        {
            if (int.TryParse(stringValue, out var intValue))
            {
                number = intValue;
            }
            else if (bool.TryParse(stringValue, out var boolValue))
            {
                number = boolValue ? 1 : 0;
            }
        }
        return number;
    }

    public static int? ParseParameterNumber(ActionParameter actionParameter)
    {
        string? stringValue = ParseParameter(actionParameter);
        return ParseParameterNumber(stringValue);
    }

    public static int? ParseParameterNumber(IList<ActionParameter> actionParameters, ActionParameterType actionParameterType)
    {
        string? stringValue = ParseParameter(actionParameters, actionParameterType);
        return ParseParameterNumber(stringValue);
    }

    /// <summary>
    /// Parses with the current culture and converts the result to UTC. If a zone id is given, that
    /// UTC value is then converted into the zone's local time. ToUniversalTime treats a string with
    /// no offset as machine-local time.
    /// </summary>
    private static DateTime? ParseParameterDateTime(string? stringValue, string? timeZoneId)
    {
        DateTime? dateTime = null;
        if (stringValue != null)
        {
            if (DateTime.TryParse(stringValue, out var dateValue))
            {
                dateTime = dateValue.ToUniversalTime();
            }

            if (dateTime != null && !string.IsNullOrEmpty(timeZoneId))
            {
                dateTime = ConvertToLocalTime(dateTime.Value, timeZoneId);
            }
        }
        return dateTime;
    }

    /// <summary>
    /// When utc is true, the result stays in UTC. Otherwise the list's Timezone parameter selects
    /// the zone, and if that parameter is absent the value still stays UTC.
    /// </summary>
    public static DateTime? ParseParameterDateTime(IList<ActionParameter> actionParameters, ActionParameterType actionParameterType, bool utc = true)
    {
        string? stringValue = ParseParameter(actionParameters, actionParameterType);
        var timeZoneId = utc ? null : ParseParameter(actionParameters, ActionParameterType.Timezone);
        return ParseParameterDateTime(stringValue, timeZoneId);
    }

    /// <summary>
    /// Reads Value directly, so unlike the list overload it does not fall back to Default.
    /// </summary>
    public static DateTime? ParseParameterDateTime(ActionParameter actionParameter, string? timeZoneId = null)
    {
        string? stringValue = actionParameter.Value;
        return ParseParameterDateTime(stringValue, timeZoneId);
    }

    /// <summary>
    /// FindSystemTimeZoneById throws for an unknown id. An empty id falls back to the machine's
    /// local zone.
    /// </summary>
    public static DateTime ConvertToLocalTime(DateTime utcDateTime, string timeZoneId)
    {
        if (!string.IsNullOrEmpty(timeZoneId))
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, timeZone);
        }
        return utcDateTime.ToLocalTime();
    }

    /// <summary>
    /// A null Value falls back to Default, but an empty Default becomes null. An empty Value is
    /// returned as it is.
    /// </summary>
    public static string? ParseParameter(ActionParameter param)
    {
        if (param != null)
        {
            if (param.Value == null && param.Default != null)
            {
                return (param.Default.Length != 0) ? param.Default : null;
            }
            return param.Value;
        }
        return null;
    }

    //get the first match
    public static string? ParseParameter(IList<ActionParameter> actionParameters, ActionParameterType actionParameterType)
    {
        if (actionParameters != null)
        {
            return ParseParameter(actionParameters.FirstOrDefault(x => x.ActionParameterType == actionParameterType));
        }
        return null;
    }

    /// <summary>
    /// The Option extra parameter defaults to 0. Option 2 selects
    /// ControllerSmartSysSendRetrieveRequest, and any other value selects
    /// ControllerSendRetrieveRequest. The option also becomes the address field of the uid, giving
    /// type.controllerId.option.
    /// </summary>
    public static string BuildControllerSendRetrieveRequestUid(DeviceCommandAction input)
    {
        var option = ParseParameterNumber(input.ExtraParameters, ActionParameterType.Option) ?? 0;
        var type = option == 2 ? DeviceType.ControllerSmartSysSendRetrieveRequest
                 : DeviceType.ControllerSendRetrieveRequest;
        var controllerId = UidHelper.GetControllerId(input.DeviceUid);
        return UidHelper.BuildDeviceUid(type, controllerId, option);
    }

    public static bool IsControllerCommands(ControlCommand controlCommand)
    {
        var controllerCommands = new List<ControlCommand>() {
            ControlCommand.Enable,
            ControlCommand.Disable,
            ControlCommand.StopComms
        };
        return controllerCommands.Contains(controlCommand);
    }

    /// <summary>
    /// Only the listed device types return true; any other type, including Unknown, returns false.
    /// </summary>
    public static bool DeviceRegionSupport(this DeviceType deviceType)
    {
        List<DeviceType> deviceTypes = [
                DeviceType.Controller,
                DeviceType.Area,
                DeviceType.Input,
                DeviceType.Ras,
                DeviceType.Relay,
                DeviceType.AutomationZone,
                DeviceType.CommsPath,
                DeviceType.CommsHardware,
                DeviceType.PanelFloor,
                DeviceType.StandardDgp,
                DeviceType.DualWiegandDgp,
                DeviceType.V8DoorController,
                DeviceType.V8LiftController,
                DeviceType.NAC,
                DeviceType.StandardDoor,
                DeviceType.V8Door,
                DeviceType.NacDoor,
                DeviceType.StandardLift,
                DeviceType.V8Lift,
                DeviceType.NacLift,
                DeviceType.LiftFloor,
                DeviceType.Reader,
                DeviceType.SubRas,
                DeviceType.SubDgp,
                DeviceType.CardProgrammer
        ];
        return deviceTypes.Contains(deviceType);
    }

    /// <summary>
    /// durationType is compared case-sensitively with the DurationType member names, and an
    /// unmatched unit gives TimeSpan.Zero.
    /// </summary>
    public static TimeSpan ConvertDurationToTimeSpan(int durationValue, string durationType)
    {
        if (durationType == $"{DurationType.Hours}")
        {
            return TimeSpan.FromHours(durationValue);
        }
        else if (durationType == $"{DurationType.Days}")
        {
            return TimeSpan.FromDays(durationValue);
        }
        else if (durationType == $"{DurationType.Weeks}")
        {
            return TimeSpan.FromDays(durationValue * 7);
        }
        else if (durationType == $"{DurationType.Months}")
        {
            // Months and years vary in length, so the span is measured from the current local
            // time. For example, one month from 31 January is clamped by AddMonths to the last day
            // of February.
            var now = DateTime.Now;
            return now.AddMonths(durationValue) - now;
        }
        else if (durationType == $"{DurationType.Years}")
        {
            var now = DateTime.Now;
            return now.AddYears(durationValue) - now;
        }
        return TimeSpan.Zero;
    }
}
