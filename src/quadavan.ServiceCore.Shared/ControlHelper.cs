/*
 * Turns command parameters into typed values and builds a few derived values for device commands.
 * The public parsers first go through ParseParameter, which picks a parameter's Value or its
 * Default. A private string parser then yields an int or a DateTime, or null when nothing parses.
 * Dates without an offset are read as server-local time and moved to UTC, and they leave UTC only
 * when a time zone id is supplied. The other helpers are stateless: a send/retrieve request uid
 * builder, command and device type tests, and a duration converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCore.Shared {
    public static class ControlHelper {
        /// <summary>
        /// Integers are tried before true/false, which is case-insensitive and maps to 1/0. For
        /// example "42" gives 42, "True" gives 1, and "4.5", "on" or a null string give null.
        /// </summary>
        private static int? ParseParameterNumber(string stringValue) {
            int? valueToReturn = null;
            if (stringValue != null) {
                int number;
                if (int.TryParse(stringValue, out number)) {
                    valueToReturn = number;
                } else {
                    bool boolValue;
                    if (bool.TryParse(stringValue, out boolValue)) {
                        valueToReturn = boolValue ? 1 : 0;
                    }
                }
            }

            return valueToReturn;
        }

        public static int? ParseParameterNumber(ActionParameter actionParameter) {
            string stringValue = ParseParameter(actionParameter);
            return ParseParameterNumber(stringValue);
        }

        /// <summary>
        /// Extension on the parameter list: the first parameter of the given type is used, and a
        /// null list or a missing parameter gives null.
        /// </summary>
        public static int? ParseParameterNumber(this IList<ActionParameter> actionParameters, ActionParameterType actionParameterType) {
            string stringValue = ParseParameter(actionParameters, actionParameterType);
            return ParseParameterNumber(stringValue);
        }

        /// <summary>
        /// Parse the DateTime parameter value to UTC.
        /// timeZoneId is required for local time mode
        /// </summary>
        /// <param name="stringValue">DateTime parameter value</param>
        /// <param name="timeZoneId">Time Zone Id</param>
        /// <returns>converted DateTime value, null is invalid</returns>
        private static DateTime? ParseParameterDateTime(string stringValue, string timeZoneId) {
            DateTime? valueToReturn = null;
            if (stringValue != null) {
                DateTime dateTime;
                if (DateTime.TryParse(stringValue, out dateTime)) {
                    valueToReturn = dateTime.ToUniversalTime();    // always assume to be local time in the parameter
                }

                // With a zone id, the UTC value is shifted into that zone, so the result is that
                // zone's wall-clock time rather than UTC. For example, "10:00" parsed on a UTC+2
                // server becomes 08:00 UTC, and a UTC+9 zone id then turns it into 17:00.
                if (valueToReturn != null && !string.IsNullOrEmpty(timeZoneId)) {
                    valueToReturn = ConvertToLocalTime(valueToReturn.Value, timeZoneId);
                }
            }

            return valueToReturn;
        }

        /// <summary>
        /// When utc is true the result stays in UTC. When it is false, the zone id is read from the
        /// Timezone parameter of the same list, and if that parameter is missing or empty the
        /// result is still UTC.
        /// </summary>
        public static DateTime? ParseParameterDateTime(IList<ActionParameter> actionParameters, ActionParameterType actionParameterType, bool utc = true) {
            return ParseParameterDateTime(ParseParameter(actionParameters, actionParameterType), utc ? null : ControlHelper.ParseParameter(actionParameters, ActionParameterType.Timezone));
        }

        public static DateTime? ParseParameterDateTime(ActionParameter actionParameter, string timeZoneId = null) {
            return ParseParameterDateTime(ParseParameter(actionParameter), timeZoneId);
        }

        /// <summary>
        /// An unknown non-empty id makes FindSystemTimeZoneById throw TimeZoneNotFoundException. A
        /// null or empty id falls back to the server's own zone through ToLocalTime.
        /// </summary>
        public static DateTime ConvertToLocalTime(DateTime utcDateTime, string timeZoneId) {
            if (!string.IsNullOrEmpty(timeZoneId)) {
                TimeZoneInfo info = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                return TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, info);
            }

            return utcDateTime.ToLocalTime();
        }

        public static string ParseParameter(ActionParameter param) {
            // Default is used only when Value is null, and an empty Default counts as null, while
            // an empty Value is returned unchanged. For example, Value null with Default "5" gives
            // "5", and Value "" with Default "5" gives "".
            return (param == null ? null : (param.Value == null && param.Default != null) ? (param.Default == "" ? null : param.Default) : param.Value);
        }

        public static string ParseParameter(IList<ActionParameter> actionParameters, ActionParameterType actionParameterType) {
            // FirstOrDefault takes the first parameter of the requested type, so later duplicates
            // are ignored.
            return (actionParameters == null) ? null : ParseParameter(actionParameters.FirstOrDefault(x => x.ActionParameterType == actionParameterType));
        }

        public static string BuildControllerSendRetrieveRequestUid(DeviceCommandAction input) {
            // A missing or unparsable Option falls back to SendRetrieveOption_AllProgramming, so
            // the .Value read below cannot be null.
            int? sendRetrieveOption = ParseParameterNumber(input.ExtraParameters, ActionParameterType.Option) ?? DeviceConsts.SendRetrieveOption_AllProgramming;
            // Only the Cardholders option selects device type 122; every other number, unknown
            // ones included, selects 101.
            int deviceType = (sendRetrieveOption == DeviceConsts.SendRetrieveOption_Cardholders) ? 122 : 101;
            int controllerId = UidHelper.GetControllerId(input.DeviceUid);
            // The new uid keeps the controller id from the incoming device uid and passes the
            // option number as its third part.
            return UidHelper.BuildDeviceUid((DeviceType)deviceType, controllerId, sendRetrieveOption.Value);
        }

        public static bool IsControllerCommands(ControlCommand controlCommand) {
            return controlCommand == ControlCommand.Enable ||
                controlCommand == ControlCommand.Disable ||
                controlCommand == ControlCommand.StopComms;
        }

        /// <summary>
        /// Extension on DeviceType that builds a new list on each call and searches it linearly.
        /// </summary>
        public static bool DeviceRegionSupport(this DeviceType deviceType) {
            return new List<DeviceType>() {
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
            }.Contains(deviceType);
        }

        /// <summary>
        /// durationType must equal an enum member name exactly, case included, because
        /// interpolating an enum yields its name. Any other text returns TimeSpan.Zero.
        /// </summary>
        public static TimeSpan ConvertDurationToTimeSpan(int durationValue, string durationType) {
            if (durationType == $"{DurationType.Hours}") {
                return TimeSpan.FromHours(durationValue);
            }

            if (durationType == $"{DurationType.Days}") {
                return TimeSpan.FromDays(durationValue);
            }

            if (durationType == $"{DurationType.Weeks}") {
                return TimeSpan.FromDays(durationValue * 7);
            }

            // Months and years are measured forward from the current local time, so their length
            // varies. For example, starting on the last day of a 31-day month that is followed by
            // a 30-day month, AddMonths clamps the date and one month comes out as 30 days.
            if (durationType == $"{DurationType.Months}") {
                DateTime now = DateTime.Now;
                return now.AddMonths(durationValue) - now;
            }

            if (durationType == $"{DurationType.Years}") {
                DateTime now = DateTime.Now;
                return now.AddYears(durationValue) - now;
            }

            return TimeSpan.Zero;
        }
    }
}
