/*
 * Turns stored event data into a localized one-line description. The event info is copied, and
 * chosen fields of the copy are rewritten through resource lookups according to the event code.
 * The event text is taken from CustomText, else the localized EventText, else the "E"-prefixed
 * event code. Nine tokens in a fixed order then fill the display-format resource. Placeholders for
 * missing fields are stripped afterwards along with their connecting words, and the result is
 * tidied and optionally capped in length. The JSON-string and HistoryLog overloads both end in the
 * EventInfoData overload.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Abp.Localization.Sources;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services
{
    public class EventServiceHelper
    {
        public static string? TranslateEventDescription(ILocalizationSource? localizationSource, int eventCode, string displayFormatResx, string EventInfoData, bool trimming = true)
        {
            var eventInfo = JsonSerializer.Deserialize<EventInfoData>(EventInfoData);
            return EventServiceHelper.TranslateEventDescription(localizationSource, eventCode, displayFormatResx, eventInfo, trimming);
        }
        public static string? TranslateEventDescription(ILocalizationSource? localizationSource, int eventCode, string displayFormatResx, EventInfoData eventInfo, bool trimming = true)
        {
            // The rewrites below change only this copy, so the caller's EventInfoData keeps its
            // original values.
            var eventInfoLocal = new EventInfoData()
            {
                AreaInfo = eventInfo.AreaInfo,
                ControllerInfo = eventInfo.ControllerInfo,
                DeviceInfo = eventInfo.DeviceInfo,
                EventText = eventInfo.EventText,
                FloorInfo = eventInfo.FloorInfo,
                OtherInfo = eventInfo.OtherInfo,
                ReaderInfo = eventInfo.ReaderInfo,
                RegionInfo = eventInfo.RegionInfo,
                UserInfo = eventInfo.UserInfo,
                CustomText=eventInfo.CustomText
            };
            // OtherInfo is split on ';'. A part containing a space is kept as text; any other part
            // is looked up as a resource key. The parts are joined again with "; ", so "KeyA;free
            // text" becomes "<KeyA text>; free text". A null OtherInfo gives no parts and stays
            // null.
            if (eventCode == 253)
            {
                //if rrecordtype is apb violetation L23xx check events
                string[] infos = eventInfoLocal.OtherInfo?.Split(';') ?? Array.Empty<string>();
                if (infos.Length > 0) eventInfoLocal.OtherInfo = string.Empty;
                foreach (var info in infos)
                {
                    string tranlatedInfo = info.Contains(' ') ? info : localizationSource?.GetString(info);
                    eventInfoLocal.OtherInfo = string.IsNullOrEmpty(eventInfoLocal.OtherInfo) ? tranlatedInfo : eventInfoLocal.OtherInfo + "; " + tranlatedInfo;
                }
            }
            else if (eventCode == (int)EventCode.ControllerInfo && !string.IsNullOrEmpty(eventInfoLocal.ControllerInfo))
            {
                // The resource key is the controller info prefixed with "C", so "3" is looked up
                // as "C3".
                eventInfoLocal.ControllerInfo = localizationSource?.GetString($"C{eventInfoLocal.ControllerInfo}");
            }
            else if (eventCode == (int)EventCode.ReaderLedComplete || eventCode == (int)EventCode.ReaderBeepComplete ||
               eventCode == (int)EventCode.SocketControllerLedComplete ||
               eventCode == (int)EventCode.SocketControllerBeepComplete ||
               eventCode == (int)EventCode.FanSpeedControlComplete ||
                eventCode == (int)EventCode.PircSensitivityComplete ||
               eventCode == (int)EventCode.GenericActionComplete ||
               eventCode == 301)
            {
                // The LED and beep completions with OtherInfo take one of three paths. Without
                // controller info, the text is marked as applying to the whole device type. For a
                // ReaderWiegandSc value, the reader address decides the name. Otherwise, the
                // controller info is wrapped in brackets.
                if ((eventCode == (int)EventCode.ReaderLedComplete || eventCode == (int)EventCode.ReaderBeepComplete) && !string.IsNullOrEmpty(eventInfoLocal.OtherInfo))
                {
                    // The suffix is skipped when OtherInfo already contains the localized
                    // AllConfigByDeviceType text, so that text never appears twice.
                    if (string.IsNullOrEmpty(eventInfoLocal.ControllerInfo))
                    {
                        var allConfigByDeviceType = localizationSource?.GetString("AllConfigByDeviceType");
                        if (allConfigByDeviceType != null && !eventInfoLocal.OtherInfo.Contains(allConfigByDeviceType))
                        {
                            eventInfoLocal.OtherInfo = localizationSource.GetString(eventInfoLocal.OtherInfo) + " [" + allConfigByDeviceType + "]";
                        }

                    }
                    else if (eventInfoLocal.OtherInfo.StartsWith($"{DeviceType.ReaderWiegandSc}"))
                    {
                        // ControllerInfo holds a bracketed address such as "[30]". The brackets
                        // are stripped before parsing, and int.Parse throws if what remains is not
                        // a number.
                        var readerAddress = int.Parse(eventInfoLocal.ControllerInfo.Replace("[", "").Replace("]", ""));
                        // Addresses 25 to 41 inclusive are named with the ReaderKeypadSc resource.
                        // Any other address translates OtherInfo as given.
                        if (readerAddress >= 25 && readerAddress <= 41)
                        {
                            eventInfoLocal.OtherInfo = localizationSource?.GetString($"{DeviceType.ReaderKeypadSc}");
                        }
                        else
                        {
                            eventInfoLocal.OtherInfo = localizationSource?.GetString(eventInfoLocal.OtherInfo);
                        }
                    }
                    else
                    {
                        //for formatting.....(with spaces)
                        if (!eventInfoLocal.ControllerInfo.StartsWith(" "))
                            eventInfoLocal.ControllerInfo = $" [{localizationSource?.GetString(eventInfoLocal.ControllerInfo)}]";

                        // Just above, the controller info is wrapped as " [text]" with a leading
                        // space. A value that already starts with a space is treated as wrapped
                        // and left as it is.
                        eventInfoLocal.OtherInfo = localizationSource?.GetString(eventInfoLocal.OtherInfo);
                    }
                }
                else if (!string.IsNullOrEmpty(eventInfoLocal.OtherInfo))
                {
                    eventInfoLocal.OtherInfo = localizationSource?.GetString(eventInfoLocal.OtherInfo);
                }

            }
            else if (eventCode == (int)EventCode.ConfigurationAction)
            {
                if (eventInfoLocal.DeviceInfo?.StartsWith($"{DeviceType.Acs}") == true)
                {
                    var acsCode = $"{DeviceType.Acs}";
                    // The whole DeviceInfo is replaced by the localized Acs name, and by "" when
                    // the lookup returns null.
                    eventInfoLocal.DeviceInfo = eventInfoLocal.DeviceInfo.StartsWith(acsCode) ? localizationSource?.GetString(acsCode) ?? "" : eventInfoLocal.DeviceInfo;
                }

            }
            else if (eventCode == (int)EventCode.VerifyConfigurations)
            {
                // A null lookup becomes "", so the OtherInfo token is empty rather than the
                // placeholder.
                eventInfoLocal.OtherInfo = localizationSource?.GetString(eventInfoLocal.OtherInfo) ?? "";
            }
            var eventText = eventInfoLocal.CustomText;//eventcode2901
            if (string.IsNullOrEmpty(eventText))
            {
                // Without EventText, event code 12 would use the key "E12".
                eventText = !string.IsNullOrEmpty(eventInfoLocal.EventText) ? localizationSource?.GetString(eventInfoLocal.EventText) : localizationSource?.GetString("E" + eventCode);
            }
            // The list order fixes the format indexes: 0 controller, 1 device, 2 user, 3 area, 4
            // reader, 5 floor, 6 other, 7 event text, 8 region. Null fields become the placeholder
            // so they can be found and removed after formatting. The event text is added as is and
            // may be null.
            List<string?>? tokens = new List<string?>();
            string emptyToken = "emptyToken";
            tokens.Add(eventInfoLocal.ControllerInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.DeviceInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.UserInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.AreaInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.ReaderInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.FloorInfo ?? emptyToken);
            tokens.Add(eventInfoLocal.OtherInfo ?? emptyToken);
            tokens.Add(eventText);
            tokens.Add(eventInfoLocal.RegionInfo ?? emptyToken);

            // A device's own event category without its type's default has no display format
            // (EventWorker.LoadEventCatInfo): no description then.
            var result = displayFormatResx == null ? null : localizationSource?.GetString(displayFormatResx, tokens.ToArray());
            //replace -- with -, remove start ' - '
            Regex regex = new Regex(" in emptyToken| at emptyToken| to emptyToken| by emptyToken| emptyToken emptyToken| emptyToken");//for soem reason RemoveAll wasnnt working for space termination
            // The regex removes the placeholder together with a leading " in", " at", " to" or "
            // by", or a doubled placeholder, or a single one with its space. For example, "Door X
            // opened by emptyToken" becomes "Door X opened". Any leftover placeholder is then
            // removed, and "-  " is shortened to "- ".
            if (result != null)
            {
                result = regex.Replace(result, string.Empty).Replace(emptyToken, string.Empty).Replace($"-  ", $"- ");
                // This removes a dash left at the start, for example when the first token was
                // empty.
                if (result.StartsWith(" - "))
                {
                    result = result.Remove(0, 3);
                }
                // The cut keeps 1019 characters plus "....", so a trimmed result is 1023
                // characters long.
                if (trimming && result.Length > 1024)
                {
                    result = result.Substring(0, 1019) + "....";
                }
            }
            return result;
        }

        /// <summary>
        /// Passes the log's stored JSON event data to the string overload.
        /// </summary>
        public static string? TranslateEventDescription(ILocalizationSource? localizationSource, HistoryLog historyLog, bool trimming = true)
        {
            return TranslateEventDescription(localizationSource, historyLog.EventCode, historyLog.DisplayFormatResx, historyLog.EventInfoData, trimming);
        }
    }
}
