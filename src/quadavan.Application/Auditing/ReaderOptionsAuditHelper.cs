/*
 * Audits per-bus reader settings stored as JSON arrays, pairing old and new entries by bus id. A
 * bus present on only one side is logged against "None" with a short protocol and baud rate
 * summary. A bus on both sides gets a separate log line for each of protocol, baud rate and
 * encryption key that changed. Protocol and baud values are shown by name from the base class's
 * tables or as raw numbers, and keys appear only in masked form.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class ReaderOptionsAuditHelper : AuditHelper
    {
        public ReaderOptionsAuditHelper(ILocalizationManager localizationManager)
            : base(localizationManager)
        {
        }

        public void SetUmsAuditInfo(UmsAuditInfo umsAuditInfo)
        {
            _umsAuditInfo = umsAuditInfo;
        }

        protected override void CompareArrays(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            // Bus ids are read as strings in either letter case, defaulting to "0". Repeated keys
            // make ToDictionary throw an ArgumentException.
            var oldByBus = oldArr.Children<JObject>().ToDictionary(
                o => ((string)o["BusId"]) ?? ((string)o["busId"]) ?? "0");
            var newByBus = newArr.Children<JObject>().ToDictionary(
                o => ((string)o["BusId"]) ?? ((string)o["busId"]) ?? "0");

            var allBusIds = oldByBus.Keys.Union(newByBus.Keys);

            // The lookup tables are fetched once before the loop and shared by every bus and by
            // ReaderEntryToString.
            var protocols = GetBusProtocolEnums();
            var baudRates = GetBusBaudRateEnums();

            foreach (var busId in allBusIds)
            {
                string busLabel = "Bus " + busId;
                oldByBus.TryGetValue(busId, out var oldEntry);
                newByBus.TryGetValue(busId, out var newEntry);

                if (oldEntry == null)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel, "None", ReaderEntryToString(newEntry!, protocols, baudRates));
                    continue;
                }
                if (newEntry == null)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel, ReaderEntryToString(oldEntry, protocols, baudRates), "None");
                    continue;
                }

                byte oldProtocol = (byte)(oldEntry["ProtocolId"] ?? oldEntry["protocolId"] ?? 0);
                byte newProtocol = (byte)(newEntry["ProtocolId"] ?? newEntry["protocolId"] ?? 0);
                if (oldProtocol != newProtocol)
                {
                    // Only the low three bits select the protocol name, while the change test uses
                    // the whole byte. For example, 10 (binary 1010) looks up entry 2, and if that
                    // entry is missing the log shows 10.
                    AddFieldAuditLog(parentFieldName + " " + busLabel + " ProtocolId",
                        protocols.TryGetValue((byte)(oldProtocol & 0b_0000_0111), out var oldProt) ? oldProt : oldProtocol.ToString(),
                        protocols.TryGetValue((byte)(newProtocol & 0b_0000_0111), out var newProt) ? newProt : newProtocol.ToString());
                }

                byte oldBaud = (byte)(oldEntry["BaudRate"] ?? oldEntry["baudRate"] ?? 0);
                byte newBaud = (byte)(newEntry["BaudRate"] ?? newEntry["baudRate"] ?? 0);
                if (oldBaud != newBaud)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel + " BaudRate",
                        baudRates.TryGetValue(oldBaud, out var oldBr) ? oldBr : oldBaud.ToString(),
                        baudRates.TryGetValue(newBaud, out var newBr) ? newBr : newBaud.ToString());
                }

                // Keys are compared in full but logged only through MaskKey.
                string oldKey = (string)(oldEntry["EncryptionKey"] ?? oldEntry["encryptionKey"]) ?? string.Empty;
                string newKey = (string)(newEntry["EncryptionKey"] ?? newEntry["encryptionKey"]) ?? string.Empty;
                if (oldKey != newKey)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel + " EncryptionKey", MaskKey(oldKey), MaskKey(newKey));
                }
            }
        }

        private static string MaskKey(string key)
        {
            // A null or empty key is returned unchanged, and any other key becomes a fixed run of
            // asterisks, so neither the key nor its length reaches the log.
            return string.IsNullOrEmpty(key) ? key : "********";
        }

        private static string ReaderEntryToString(JObject entry, Dictionary<byte, string> protocols, Dictionary<byte, string> baudRates)
        {
            // Builds the summary used for added or removed buses. It leaves out the encryption key
            // and uses the same three-bit protocol lookup as the comparison.
            byte protocol = (byte)(entry["ProtocolId"] ?? entry["protocolId"] ?? 0);
            byte baud = (byte)(entry["BaudRate"] ?? entry["baudRate"] ?? 0);
            string protocolName = protocols.TryGetValue((byte)(protocol & 0b_0000_0111), out var p) ? p : protocol.ToString();
            string baudRateName = baudRates.TryGetValue(baud, out var b) ? b : baud.ToString();
            return protocolName + " " + baudRateName;
        }
    }
}
