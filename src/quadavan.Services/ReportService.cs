/*
 * Builds access, credential and group reports from the database and also serves as a queue message
 * handler that either sends a plain email or hands a report template to a handler from
 * ReportFactory. Each report method opens its own database context, projects rows, usually caps
 * them with GetOutputLimit (1000 by default), and swaps an empty result for a single localized
 * "NoResultFound" placeholder row. The all-cardholders report joins credentials, access group
 * mappings, controller devices and the JSON configs of door, floor and alarm groups into a matrix
 * of device columns marked "x". It then keeps only the columns at least one cardholder uses, and
 * saves them in a per-thread static field that GetLastDeviceColumns reads back. Several helpers
 * resolve device, cardholder and timezone names with one database lookup per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Localization;
using Abp.Localization.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    public partial class ReportService : LordavoServiceBase, IReportService
    {
        /// <summary>
        /// Receives the warning and error messages written while handling queue messages; it is
        /// also passed to every report handler.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// The "quadavan" localization source, used for the "NoResultFound" placeholder text and
        /// for card technology names.
        /// </summary>
        private readonly ILocalizationSource _localizationSource;
        /// <summary>
        /// Not used by the query methods here; it is only passed on to report handlers in
        /// OnMessageReceived.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Used to open a new DI scope for each queue message so that a scoped emailer can be
        /// resolved.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Builds a cardholder-by-device matrix in eight steps that share one database context:
        /// cardholders, active credentials, group mappings, controller names, programmed credential
        /// maps, devices and group configs, then columns, per-cardholder access and column
        /// compaction. The column list is built before any access is computed, because the access
        /// maps hold column indexes rather than device numbers.
        /// </summary>
        public async Task<AllCardholdersAccessReport> GetAllCardholdersAccessRecords(IList<ActionParameter> parameters)
        {
            // The device filter falls back to AccessDeviceType.All when parameters is null or has
            // no such entry. SingleOrDefault throws if the list holds two entries of this type.
            AccessDeviceType accessDevice = (AccessDeviceType)(parameters?.SingleOrDefault(x => x.Type == ActionParameterType.AccessDeviceTypeFilter)?.Number ?? (int)AccessDeviceType.All);
            // A missing search-term parameter becomes an empty string, and surrounding whitespace
            // is trimmed before it is matched against the assignment name or the cardholder's full
            // name.
            string searchTerm = (parameters?.SingleOrDefault(x => x.Type == ActionParameterType.SearchTermStringFilter)?.Text ?? "").Trim();
            
            // The permission info is passed into the cardholder query below, which limits the
            // report to what the caller may see.
            UserPermissionInfo currentPermission = await GetUserPermissionInfoAsync(parameters);

            // This one context runs every query in the method. EF contexts do not allow concurrent
            // operations, so the awaits stay sequential.
            quadavanDbContext db = quadavanServiceDbContext.CreateDbContext();

            // Step 1: Load the cardholders in scope
            var cardholders = await QueryCardholderMellalioAssigns(accessDevice, currentPermission, db)
                .Where(x => x.Key.Name.Contains(searchTerm) || x.Value.FullName.Contains(searchTerm))
                .Select(x => new
                {
                    Id = x.Value.Id,
                    Name = x.Value.FullName,
                    CardDisabled = x.Value.AccessDisabled ?? false,
                    UAGLinked = x.Value.UAGLinked ?? false,
                    UagId = x.Value.UAGId ?? 0,
                    MellalioId = x.Key.Id
                })
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            // The cardholder query keeps at most GetOutputLimit rows. Every later query is keyed
            // on these ids, so cardholders beyond the limit add no credentials, mappings or
            // columns.
            var cardholderIds = cardholders.Select(c => c.Id).ToList();
            // Only UAG-linked cardholders with a positive UAG id add their UAG here. A linked
            // cardholder whose UagId is 0 is in neither this list nor the direct list, so no
            // mappings are fetched for it and its row stays empty.
            var uagIds = cardholders.Where(c => c.UAGLinked && c.UagId > 0).Select(c => c.UagId).ToList();
            // Cardholders that are not UAG-linked get their group assignments through mappings
            // keyed on their own id.
            var directCardholderIds = cardholders.Where(c => !c.UAGLinked).Select(c => c.Id).ToList();

            // Step 2: Resolve ALL active credentials for these cardholders in bulk
            var credentials = await db.ControllerCredentials
                .Where(c => c.IsDeleted != true)
                .Where(c => c.CardStatus == false)
                .Where(c => c.ControllerCardStatus == ControllerCardStatus.MustProgram)
                .Where(c =>
                    c.EnableFromDateTime <= DateTime.UtcNow &&
                    (c.EnableToDateTime == null || c.EnableToDateTime >= DateTime.UtcNow))
                .Where(c =>
                    (c.CredentialGroupId != null && cardholderIds.Contains(c.CredentialGroupId.Value)) ||
                    (c.CredentialType == ControllerCredentialType.PIN && cardholderIds.Contains(c.CardHolderId ?? 0)) ||
                    (c.CredentialType == ControllerCredentialType.PhoneCredential && cardholderIds.Contains(c.CardHolderId ?? 0)))
                .Select(c => new
                {
                    CardHolderId = c.CredentialGroupId ?? c.CardHolderId ?? 0,
                    CredentialGroupId = c.CredentialGroupId ?? 0,
                    CredentialId = c.Id,
                    ControllerId = c.ControllerId,
                    CredentialType = c.CredentialType
                })
                .ToListAsync();

            // A credential is taken if its group id equals a cardholder id, or if it is a PIN or
            // phone credential whose CardHolderId does. It must also be undeleted, have CardStatus
            // false, be in MustProgram state and be valid at UtcNow. The projected CardHolderId
            // prefers the group id, so grouping here keys every credential by the cardholder id it
            // matched.
            var credentialIds = credentials.Select(c => c.CredentialId).ToList();
            var credentialsByCardholder = credentials
                .GroupBy(c => c.CardHolderId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Step 3: Fetch the access group assignments of the cardholders and their UAGs
            var cardholderUagMappings = await db.ControllerAccessGroupMappings
                .Where(cm =>
                    (cm.MapType == MELLALIOMapType.MellalioToUag && uagIds.Contains(cm.PrimaryId)) ||
                    (cm.MapType == MELLALIOMapType.MellalioToCardHolder && directCardholderIds.Contains(cm.PrimaryId)))
                .Join(db.ControllerAccessGroups.Where(mellalio => mellalio.IsDeleted == false),
                    cm => cm.SecondaryId,
                    mellalio => mellalio.Id,
                    (cm, mellalio) => new
                    {
                        cm.MapType,
                        cm.PrimaryId,
                        cm.SecondaryId,
                        cm.ControllerId,
                        MellalioName = mellalio.Name,
                        mellalio.DoorGroupNo,
                        mellalio.FloorGroupNo,
                        mellalio.AlarmGroupNo
                    })
                .ToListAsync();

            // These controllers come only from the group mappings. A controller with no mapping to
            // any listed cardholder or UAG contributes no columns.
            var controllerIds = cardholderUagMappings.Select(c => c.ControllerId).Distinct().ToList();

            // The controller device ids map to their names and are used as the ControllerName of
            // each column; a missing id gives an empty name later.
            var controllerNames = await db.Devices
                .Where(d => controllerIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name);

            // Step 4: Find on which controllers each credential group is programmed
            var credentialGroupMaps = await db.ControllerCardMellalioGroupMaps
                .Where(m => credentialIds.Contains(m.CId))
                .Select(m => new { CredentialId = m.CId, m.ControllerId })
                .ToListAsync();

            (int credentialGroupId, int controllerId) MatchCredential((int CredentialId, int ControllerId) un)
            {
                // Finds the loaded credential by a linear scan. A map row whose credential is not
                // in the list gives (0, 0), which the filter below drops.
                var credential = credentials.FirstOrDefault(c => c.CredentialId == un.CredentialId);
                return credential != null
                    ? (credential.CredentialGroupId, un.ControllerId)
                    : (0, 0);
            }

            // Holds a (credential group, controller) pair for each grouped credential that is
            // programmed on a controller. Credentials with no group (group id 0) never enter this
            // set and are checked later against credentialGroupMaps directly.
            var credGroupControllerSet = new HashSet<(int CredGroupId, int ControllerId)>(
                credentialGroupMaps
                    .Select(m => MatchCredential((m.CredentialId, m.ControllerId)))
                    .Where(x => x.credentialGroupId > 0)
            );

            // Step 5: Load the devices and the door, floor and alarm groups of the controllers
            var allDevices = await db.Devices
                .Where(d => d.ParentId != null && controllerIds.Contains(d.ParentId.Value))
                .Select(d => new { ControllerId = d.ParentId ?? 0, Address = d.Address ?? 0, d.Name, d.Type })
                .ToListAsync();

            // Only door, floor and alarm group devices under the report's controllers are loaded,
            // each with the ConfigData of its first device config (null when it has none). A group
            // device's Address is its group number.
            var groupDevices = await db.Devices
                .Where(d => d.ParentId != null && controllerIds.Contains(d.ParentId.Value) &&
                    (d.Type == DeviceType.DoorGroup || d.Type == DeviceType.FloorGroup || d.Type == DeviceType.AlarmGroup))
                .Select(d => new { ControllerId = d.ParentId ?? 0, d.Type, Address = d.Address ?? 0, ConfigData = d.DeviceConfigs.Select(c => c.ConfigData).FirstOrDefault() })
                .ToListAsync();

            // Reads the array under propertyName and turns each element into (ItemNo, Timezone).
            // For example, {"AssignedDoors":[{"ItemNo":3,"Timezone":0}]} gives [(3, 0)]. Items are
            // added one at a time, so a failure halfway through keeps the entries read before it.
            // A missing property gives an empty list.
            List<(int DeviceNumber, int Timezone)> ParseAssignedItems(string configData, string propertyName)
            {
                // This list is returned even when parsing throws, so the caller never gets null.
                var items = new List<(int DeviceNumber, int Timezone)>();
                try
                {
                    // Malformed JSON throws here; the catch below swallows it and the method
                    // returns an empty list.
                    using var doc = JsonDocument.Parse(configData);
                    if (doc.RootElement.TryGetProperty(propertyName, out JsonElement itemsElement))
                    {
                        foreach (JsonElement item in itemsElement.EnumerateArray())
                        {
                            // ItemNo and Timezone must both be present and integral. Otherwise
                            // GetProperty or GetInt32 throws and the rest of the array is skipped.
                            items.Add((item.GetProperty("ItemNo").GetInt32(), item.GetProperty("Timezone").GetInt32()));
                        }
                    }
                }
                catch { }
                // The returned list may be partial when parsing stopped early.
                return items;
            }

            // Reads the AssignedAreas array of an alarm group config and returns the distinct
            // positive Area numbers. For example, areas 2, 0 and 2 give {2}. Any parse or
            // deserialize failure is swallowed.
            HashSet<int> ParseAssignedAreas(string configData)
            {
                // The set is returned empty if anything in the try block fails.
                var areas = new HashSet<int>();
                try
                {
                    using var doc = JsonDocument.Parse(configData);
                    if (doc.RootElement.TryGetProperty("AssignedAreas", out JsonElement areasElement))
                    {
                        // The whole array is deserialized before filtering. A failure anywhere in
                        // it adds no areas, because UnionWith only runs on the finished sequence.
                        areas.UnionWith(JsonSerializer.Deserialize<List<AssignedArea>>(areasElement.GetRawText())
                            .Where(a => a.Area > 0)
                            .Select(a => a.Area));
                    }
                }
                catch { }
                // Areas of 0 or below have already been filtered out.
                return areas;
            }

            // Door and floor group contents, keyed by controller, group type and group number.
            // Alarm groups are kept separately in groupAreas. If two group devices share a key,
            // the one processed later overwrites the earlier one.
            var groupItems = new Dictionary<(int ControllerId, DeviceType Type, int GroupNo), List<(int DeviceNumber, int Timezone)>>();
            // Groups with a null or empty config are skipped, so their key is absent and lookups
            // on it find nothing.
            foreach (var group in groupDevices.Where(g => !string.IsNullOrEmpty(g.ConfigData)))
            {
                // Door groups read "AssignedDoors" and floor groups read "AssignedFloors". Alarm
                // groups match neither branch and are not stored here.
                if (group.Type == DeviceType.DoorGroup)
                    groupItems[(group.ControllerId, group.Type, group.Address)] = ParseAssignedItems(group.ConfigData, "AssignedDoors");
                else if (group.Type == DeviceType.FloorGroup)
                    groupItems[(group.ControllerId, group.Type, group.Address)] = ParseAssignedItems(group.ConfigData, "AssignedFloors");
            }

            // Alarm group areas keyed by controller and group number; later entries with the same
            // key overwrite earlier ones.
            var groupAreas = new Dictionary<(int ControllerId, int GroupNo), HashSet<int>>();
            foreach (var group in groupDevices.Where(g => g.Type == DeviceType.AlarmGroup && !string.IsNullOrEmpty(g.ConfigData)))
            {
                // A config that fails to parse still stores an empty set, which grants no areas.
                groupAreas[(group.ControllerId, group.Address)] = ParseAssignedAreas(group.ConfigData);
            }

            // Step 6: Build the device columns of the report
            var report = new AllCardholdersAccessReport();
            
            // Collects one column per distinct door, floor and area address of each controller;
            // the list is sorted after the loop.
            var deviceColumnsList = new List<DeviceColumn>();
            
            // Controllers are visited in ascending id order, though the final sort below sets the
            // order anyway.
            foreach (var cid in controllerIds.OrderBy(c => c))
            {
                // Door columns take device types whose numeric value is 20 through 32, plus
                // WirelessLock. Devices are grouped by address and the first one is kept, so a
                // door and a wireless lock at the same address share a single column.
                var doorsForController = allDevices
                    .Where(d => (d.ControllerId == cid && (int)d.Type >= 20 && (int)d.Type <= 32) ||
                               (d.ControllerId == cid && d.Type == DeviceType.WirelessLock))
                    .GroupBy(d => d.Address)
                    .Select(g => g.First())
                    .OrderBy(d => d.Address)
                    .ToList();
                
                // Floor devices are deduplicated by address in the same way, keeping the first
                // name seen.
                var floorsForController = allDevices
                    .Where(d => d.ControllerId == cid && d.Type == DeviceType.Floor)
                    .GroupBy(d => d.Address)
                    .Select(g => g.First())
                    .OrderBy(d => d.Address)
                    .ToList();
                
                // Area devices are deduplicated by address, and the address is what
                // ParseAssignedAreas values are compared against.
                var areasForController = allDevices
                    .Where(d => d.ControllerId == cid && d.Type == DeviceType.Area)
                    .GroupBy(d => d.Address)
                    .Select(g => g.First())
                    .OrderBy(d => d.Address)
                    .ToList();
                
                // The DeviceType strings "Doors", "Floors" and "Areas" are matched literally by
                // the sort below and by BuildDeviceAccessMap, so they must not be changed on their
                // own.
                foreach (var door in doorsForController)
                {
                    // A door with a null name is labelled with its address, for example "Door 4".
                    deviceColumnsList.Add(new DeviceColumn
                    {
                        DeviceType = "Doors",
                        ControllerName = controllerNames.GetValueOrDefault(cid, ""),
                        DeviceName = door.Name ?? $"Door {door.Address}",
                        ControllerId = cid,
                        DeviceNumber = door.Address
                    });
                }
                
                // Floor columns use the same name fallback, for example "Floor 2".
                foreach (var floor in floorsForController)
                {
                    deviceColumnsList.Add(new DeviceColumn
                    {
                        DeviceType = "Floors",
                        ControllerName = controllerNames.GetValueOrDefault(cid, ""),
                        DeviceName = floor.Name ?? $"Floor {floor.Address}",
                        ControllerId = cid,
                        DeviceNumber = floor.Address
                    });
                }
                
                // Area columns fall back to "Area n" when the device name is null.
                foreach (var area in areasForController)
                {
                    deviceColumnsList.Add(new DeviceColumn
                    {
                        DeviceType = "Areas",
                        ControllerName = controllerNames.GetValueOrDefault(cid, ""),
                        DeviceName = area.Name ?? $"Area {area.Address}",
                        ControllerId = cid,
                        DeviceNumber = area.Address
                    });
                }
            }
            
            // Sort by controller ID and device type
            report.DeviceColumns = deviceColumnsList
                .OrderBy(dc => dc.ControllerId)
                .ThenBy(dc => dc.DeviceType == "Doors" ? 0 : dc.DeviceType == "Floors" ? 1 : 2)
                .ThenBy(dc => dc.DeviceNumber)
                .ToList();

            // Step 7: Determine the device access of every cardholder
            var records = new List<AllCardholdersAccess>();
            // The columns are now sorted by controller id, then doors, floors and areas, then
            // device number. The integer keys of every DeviceAccess map are positions in that
            // sorted list.
            foreach (var card in cardholders)
            {
                // Only one mapping source applies per cardholder: UAG mappings when it is linked
                // with a positive UagId, otherwise its own direct mappings.
                var cardMappings = card.UAGLinked && card.UagId > 0
                    ? cardholderUagMappings.Where(cm => cm.MapType == MELLALIOMapType.MellalioToUag && cm.PrimaryId == card.UagId).ToList()
                    : cardholderUagMappings.Where(cm => cm.MapType == MELLALIOMapType.MellalioToCardHolder && cm.PrimaryId == card.Id).ToList();

                // cardCredentials stays null when no active credential matched this cardholder.
                // Every controller is then skipped, and the row is still added with empty access.
                credentialsByCardholder.TryGetValue(card.Id, out var cardCredentials);
                // Maps a column index to "x". A cardholder never has two controllers pointing at
                // the same index, because each column belongs to exactly one controller.
                var deviceAccess = new Dictionary<int, string>();

                // Mappings are handled per controller, because one cardholder or UAG can hold
                // several groups on the same controller.
                foreach (var controllerGroup in cardMappings.GroupBy(cm => cm.ControllerId))
                {
                    // A grouped credential passes if its (group, controller) pair is in
                    // credGroupControllerSet. An ungrouped one passes only if a map row links its
                    // own credential id to this controller. If none pass, the groups on this
                    // controller grant nothing.
                    int controllerId = controllerGroup.Key;

                    // Access applies only on controllers that hold one of the cardholder's credentials
                    if (cardCredentials == null || !cardCredentials.Any(c => c.CredentialGroupId > 0
                            ? credGroupControllerSet.Contains((c.CredentialGroupId, controllerId))
                            : credentialGroupMaps.Any(m => m.CredentialId == c.CredentialId && m.ControllerId == controllerId)))
                        continue;

                    // The door, floor and area lists collect the union of every group the
                    // cardholder has on this controller; duplicates do no harm because only
                    // presence is checked later.
                    var doorDevices = new List<(int DeviceNumber, int Timezone)>();
                    var floorDevices = new List<(int DeviceNumber, int Timezone)>();
                    var accessAreas = new HashSet<int>();

                    // Each mapping names one door, one floor and one alarm group number. A number
                    // with no stored config adds nothing.
                    foreach (var mellalio in controllerGroup)
                    {
                        if (groupItems.TryGetValue((controllerId, DeviceType.DoorGroup, mellalio.DoorGroupNo), out var doors))
                            doorDevices.AddRange(doors);
                        if (groupItems.TryGetValue((controllerId, DeviceType.FloorGroup, mellalio.FloorGroupNo), out var floors))
                            floorDevices.AddRange(floors);
                        if (groupAreas.TryGetValue((controllerId, mellalio.AlarmGroupNo), out var areas))
                            accessAreas.UnionWith(areas);
                    }

                    // The column list passed in is the full sorted one, so the indexes returned
                    // line up with the ones remapped in step 8.
                    foreach (var access in BuildDeviceAccessMap(report.DeviceColumns, controllerId, doorDevices, floorDevices, accessAreas))
                        deviceAccess[access.Key] = access.Value;
                }

                // Every loaded cardholder gets a row, even one with no marks.
                records.Add(new AllCardholdersAccess
                {
                    CardholderName = card.Name,
                    DeviceAccess = deviceAccess
                });
            }

            // Step 8: Keep only the columns that at least one cardholder has access to
            var usedColumns = records.SelectMany(r => r.DeviceAccess.Keys).Distinct().OrderBy(i => i).ToList();
            // Maps old column indexes to new, compacted ones. For example, used columns [2, 5, 9]
            // become 0, 1 and 2.
            var indexRemap = new Dictionary<int, int>();
            for (int i = 0; i < usedColumns.Count; i++)
                indexRemap[usedColumns[i]] = i;

            // Every key is in usedColumns, because usedColumns was built from these same maps, so
            // the ContainsKey filter keeps all entries.
            foreach (var record in records)
            {
                record.DeviceAccess = record.DeviceAccess
                    .Where(kv => indexRemap.ContainsKey(kv.Key))
                    .ToDictionary(kv => indexRemap[kv.Key], kv => kv.Value);
            }

            var allColumns = report.DeviceColumns;
            // The kept columns stay in their sorted order, so new index i points to the column
            // that used to be at usedColumns[i].
            report.DeviceColumns = usedColumns.Select(i => allColumns[i]).ToList();

            // Sort and return the report
            report.Records = records.OrderBy(x => x.CardholderName).ToList();
            // Saved before the empty-report substitution, so it holds the compacted columns. With
            // no records that list is empty anyway.
            _lastDeviceColumns = report.DeviceColumns;

            // With no records, a single "NoResultFound" row replaces the records and the column
            // list is cleared.
            TransformEmptyReportData(report);
            
            return report;
        }

        /// <summary>
        /// Returns the columns last saved on the calling thread, or a new empty list if that thread
        /// has saved none.
        /// </summary>
        public static List<DeviceColumn> GetLastDeviceColumns()
        {
            return _lastDeviceColumns ?? new List<DeviceColumn>();
        }

        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, so the value read depends on
        /// which thread ran the report.
        /// </summary>
        [ThreadStatic]
        private static List<DeviceColumn> _lastDeviceColumns;

        /// <summary>
        /// Marks each column of the given controller that the cardholder can reach. Doors and
        /// floors match on DeviceNumber, areas on set membership, and the timezone is ignored. For
        /// example, with columns [door 1, door 2, floor 1] all on controller 5 and doorDevices [(2,
        /// 0)], the result is {1: "x"}. Columns of other controllers are skipped but still count
        /// toward the index.
        /// </summary>
        private static Dictionary<int, string> BuildDeviceAccessMap(
            List<DeviceColumn> allColumns, int controllerId,
            List<(int DeviceNumber, int Timezone)> doorDevices,
            List<(int DeviceNumber, int Timezone)> floorDevices,
            HashSet<int> accessAreas)
        {
            // Only columns with access get an entry. A missing key means no access, not "false".
            var map = new Dictionary<int, string>();
            for (int c = 0; c < allColumns.Count; c++)
            {
                var col = allColumns[c];
                if (col.ControllerId != controllerId) continue;
                bool hasAccess = false;
                if (col.DeviceType == "Doors")
                    hasAccess = doorDevices.Any(d => d.DeviceNumber == col.DeviceNumber);
                else if (col.DeviceType == "Floors")
                    hasAccess = floorDevices.Any(d => d.DeviceNumber == col.DeviceNumber);
                else if (col.DeviceType == "Areas")
                    hasAccess = accessAreas?.Contains(col.DeviceNumber) == true;
                // Any column whose DeviceType is not one of the three strings is never marked.
                if (hasAccess)
                    map[c] = "x";
            }
            return map;
        }

        private void TransformEmptyReportData(AllCardholdersAccessReport data)
        {
            // A null report is left as it is.
            if (data == null) return;
            
            // If no data was found, insert an empty report
            if (data.Records.Count == 0)
            {
                // The placeholder row carries only a localized name and no access entries.
                var emptyRecords = new List<AllCardholdersAccess>();
                var emptyDeviceColumns = new List<DeviceColumn>();

                var emptyNoResult = new AllCardholdersAccess
                {
                    CardholderName = _localizationSource.GetString("NoResultFound")
                };

                emptyRecords.Add(emptyNoResult);
                
                // Update data with empty records and columns
                data.Records = emptyRecords;
                // The columns are cleared so the placeholder row is not shown against device
                // headers.
                data.DeviceColumns = emptyDeviceColumns;
            }
        }

        /// <summary>
        /// Loads assigned credentials through QueryAssignedCards, capped by the output limit, then
        /// decrypts and relabels each row in memory.
        /// </summary>
        public async Task<List<CredentialForViewDto>> GetAssignedCredentialRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Take is applied before Select, so the limit counts source rows.
                var records = await QueryAssignedCards(parameters, db).Take(GetOutputLimit(parameters))
                .Select(t => new CredentialForViewDto
                {
                    Id = t.Id,
                    ControllerCardStatus = t.ControllerCardStatus,
                    CredentialGroupId = t.CredentialGroupId,
                    UAGLinked = t.UAGLinked ?? false,
                    CardNo = t.CardNo,
                    CredentialType = t.CredentialType,
                    ExtraInfo = t.ExtraInfo,
                    CardHolderFirstName = t.CardHolderFirstName,
                    CardHolderLastName = t.CardHolderLastName,
                    Technology = t.Technology,
                    ReussiId = t.ReussiId
                }).ToListAsync();

                // Post-process: decrypt card numbers, show the cardholder name and localize the technology
                foreach (var item in records)
                    TransformAssignedCardDto(item);

                // The returned rows hold the decrypted card number and the cardholder name. There
                // is no placeholder when the list is empty.
                return records;
            }
        }

        /// <summary>
        /// Lists access groups that are not deleted, joined to their undeleted controller device
        /// and ordered by controller name, then fills in the door, alarm and floor group names.
        /// </summary>
        public async Task<List<MELLALIOSummary>> GetMellalioRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var items = await
                    db.ControllerAccessGroups.Join(
                        db.Devices,
                        mellalio => mellalio.ControllerId,
                        cont => cont.Id,
                        (mellalio, cont) => new { Mellalio = mellalio, Cont = cont }
                    ).Where(x =>
                        x.Mellalio.IsDeleted == false &&
                        x.Cont.IsDeleted == false
                    ).OrderBy(x => x.Cont.Name)
                    .Take(GetOutputLimit(parameters))
                    .Select(x => new MELLALIOSummary
                    {
                        MellalioName = x.Mellalio.Name,
                        Id = x.Mellalio.Id,
                        ControllerId = x.Mellalio.ControllerId,
                        AlarmGroupNo = x.Mellalio.AlarmGroupNo,
                        DoorGroupNo = x.Mellalio.DoorGroupNo,
                        FloorGroupNo = x.Mellalio.FloorGroupNo,
                        ControllerName = x.Cont.Name,
                    }).ToListAsync();

                // Handle empty result set by adding a record with localized message
                if (items.Count() == 0)
                {
                    // An empty result gets a single placeholder whose group name is the localized
                    // "NoResultFound".
                    items.Add(new MELLALIOSummary { MellalioName = _localizationSource.GetString("NoResultFound") });
                }
                else
                {
                    // Names are filled in sequentially, and each item can cost up to three lookups
                    // on the shared context.
                    foreach (var item in items)
                    {
                        // Runs only for real rows, never for the placeholder.
                        await AddNameToDto(item, db);
                    }
                }

                return items;
            }
        }

        // Lookup device name (needed to determine doorName, alarmName, floorName, etc.)
        protected async Task AddNameToDto(MELLALIOSummary item, quadavanDbContext db)
        {
            // Fetch device by controller id, address and type
            if (item.DoorGroupNo > 0)
            {
                // Door, alarm and floor group names are looked up only when the group number is
                // above 0. Otherwise the name stays unset.
                item.DoorGroupName = await GetDeviceName(item.ControllerId, item.DoorGroupNo, DeviceType.DoorGroup, db);
            }
            if (item.AlarmGroupNo > 0)
            {
                // The alarm group name is resolved by the alarm group device's address on the same
                // controller.
                item.AlarmGroupName = await GetDeviceName(item.ControllerId, item.AlarmGroupNo, DeviceType.AlarmGroup, db);
            }
            if (item.FloorGroupNo > 0)
            {
                // The floor group lookup follows the same rule as the door and alarm groups.
                item.FloorGroupName = await GetDeviceName(item.ControllerId, item.FloorGroupNo, DeviceType.FloorGroup, db);
            }
        }

        // Helper for name lookup per device type
        private async Task<string> GetDeviceName(int controllerId, int address, DeviceType deviceType, quadavanDbContext db)
        {
            // Packs the controller, address and type into the input shape that GetDeviceByAddress
            // takes.
            var input = new GetDeviceByAddressInput
            {
                ControllerId = controllerId,
                Address = address,
                DeviceType = deviceType
            };
            // Shares the caller's context, so calls must not overlap.
            var dto = await GetDeviceByAddress(input, db);
            // Returns null when no matching device exists.
            return dto?.Name;
        }

        // Fetches the device by controller, address and device type and maps it to a DTO
        private async Task<UmsDeviceCommonDto> GetDeviceByAddress(GetDeviceByAddressInput input, quadavanDbContext db)
        {
            // Devices are matched by parent controller, address and type compared as integers. If
            // several match, FirstOrDefaultAsync returns whichever the database gives first.
            var device = await db.Devices.FirstOrDefaultAsync(x => x.ParentId == input.ControllerId && x.Address == input.Address && (int)x.Type == (int)input.DeviceType);

            // Only the id, name, parent controller and address are copied into the DTO.
            if (device != null)
            {
                return new UmsDeviceCommonDto
                {
                    Id = device.Id,
                    Name = device.Name,
                    ControllerId = device.ParentId,
                    Address = device.Address
                };
            }
            return null;
        }

        /// <summary>
        /// Projects cardholder-to-group assignments and nests them by cardholder and UAG name, then
        /// by controller and group name. No output limit or empty placeholder is applied here.
        /// </summary>
        public async Task<List<CardholderAccess>> GetCardholderAccessRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Each row records one cardholder, its assignment and controller, the group name
                // and the cardholder's user number.
                var accessRecords = await QueryCardholderMellalioAssigns(parameters, db)
                        .Select(x => new CardholderAccessRecord
                        {
                            CardholderId = x.Value.Id,
                            UagName = x.Key.Name,
                            ControllerId = x.Key.ControllerId,
                            MellalioName = x.Key.ControllerAccessGroupName,
                            UserNumber = x.Value.UserNumber
                        })
                        .ToListAsync();

                // Transform the data into a more structured format
                return this.TransformCardholderAccessData(accessRecords, db);
            }
        }

        /// <summary>
        /// Groups rows first by (cardholder, UAG name), then by (controller, group name). All user
        /// numbers of a group are joined, for example 3 and 7 become "3, 7". Each group resolves
        /// its names through a Find call on the context, one lookup per group.
        /// </summary>
        public List<CardholderAccess> TransformCardholderAccessData(List<CardholderAccessRecord> accessRecords, quadavanDbContext db)
        {
            // Group by CardholderId and UagName
            var groupedByCardholder = accessRecords
                .GroupBy(record => new { record.CardholderId, record.UagName })
                .Select(group => new CardholderAccess
                {
                    CardholderName = GetCardholderName(group.Key.CardholderId, db),
                    UagName = group.Key.UagName,
                    CardholderDetails = group
                        .GroupBy(record => new { record.ControllerId, record.MellalioName })
                        .Select(detailsGroup => new CardholderDetails
                        {
                            ControllerName = GetDeviceName(detailsGroup.Key.ControllerId, db),
                            MellalioName = detailsGroup.Key.MellalioName,
                            UserNumbers = string.Join(", ", detailsGroup.Select(record => record.UserNumber).ToList())
                        })
                        .Distinct()
                        .ToList()
                })
                .Distinct()
                .ToList();

            // Groups appear in the order in which their first row occurs in accessRecords.
            return groupedByCardholder;
        }

        /// <summary>
        /// Returns an empty string for id 0, a null context or an unknown id. Find checks entities
        /// the context already tracks before it queries the database.
        /// </summary>
        public static string GetDeviceName(int deviceId, quadavanDbContext db)
        {
            // The guard avoids a database call for id 0.
            if (deviceId == 0 || db == null) return string.Empty;
            var dev = db.Devices.Find(deviceId);
            return dev?.Name ?? string.Empty;
        }

        /// <summary>
        /// Formats the name as "LastName, FirstName" and returns an empty string for id 0, a null
        /// context or a missing cardholder.
        /// </summary>
        public static string GetCardholderName(int cardholderId, quadavanDbContext db)
        {
            if (cardholderId == 0 || db == null) return string.Empty;
            var cardholder = db.CardHolders.Find(cardholderId);
            if (cardholder == null) return string.Empty;
            return $"{cardholder.LastName}, {cardholder.FirstName}";
        }

        /// <summary>
        /// Lists, per controller, the doors and floors that cardholders reach through their group
        /// configs. The list can be narrowed to one device by the DeviceIdFilter parameter.
        /// </summary>
        public async Task<List<CardholderDeviceAccess>> GetCardholderDeviceAccessRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // SingleOrDefault throws if two DeviceIdFilter entries are present.
                int? deviceIdFilter = parameters?.SingleOrDefault(x => x.Type == ActionParameterType.DeviceIdFilter)?.Number;
                // An unknown id leaves devFilter null, which is handled the same as having no
                // filter.
                Device devFilter = deviceIdFilter != null ? await db.Devices.FindAsync(deviceIdFilter.Value) : null;

                // Each row pairs a cardholder and group name with the QueryConfig JSON that lists
                // the assigned doors and floors.
                var cardholderDeviceAccessData = await QueryCardholderDeviceAccess(parameters, db).Select(record => new CardholderDeviceAccessConfigData
                    {
                        ControllerId = record.Value.ControllerId,
                        MellalioName = record.Key.Name,
                        CardholderId = record.Key.Id,
                        ConfigData = record.Value.QueryConfig
                    }).ToListAsync();

                // Transform the data into a more structured format
                var accessRecords = this.TransformCardholderDeviceAccessConfigData(cardholderDeviceAccessData, db);
                // Name lookups and filtering happen here, on the flattened per-device rows.
                var result = await this.TransformCardholderDeviceAccessData(accessRecords, db, devFilter);

                // An empty result gets a single controller entry named with the localized
                // "NoResultFound".
                TransformEmptyReportData(result);

                return result;
            }
        }

        /// <summary>
        /// Expands each row's config JSON into one record per assigned door (typed RasDoor) and per
        /// assigned floor (typed Floor), carrying the controller, group name, cardholder and
        /// timezone.
        /// </summary>
        public List<CardholderDeviceAccessRecord> TransformCardholderDeviceAccessConfigData(List<CardholderDeviceAccessConfigData> accessRecords, quadavanDbContext db)
        {
            return accessRecords
                .SelectMany(record =>
                {
                    // The list starts empty for each row and is filled until parsing succeeds or
                    // fails.
                    var devAccess = new List<ExpandedAssignedItemTimzone>();
                    // A parse failure keeps the entries already added for this row, so a row can
                    // come through partly expanded.
                    try
                    {
                        // Malformed JSON throws here and the row yields no records.
                        using var doc = JsonDocument.Parse(record.ConfigData);
                        JsonElement items;

                        // The raw text is searched first. If "AssignedDoors" appears anywhere but
                        // not as a root property, GetProperty throws and no floors are read for
                        // this row.
                        if (record.ConfigData.Contains("AssignedDoors"))
                        {
                            // GetProperty throws when the property is missing, which the catch
                            // below absorbs.
                            items = doc.RootElement.GetProperty("AssignedDoors");
                            foreach (JsonElement item in items.EnumerateArray())
                            {
                                devAccess.Add(new ExpandedAssignedItemTimzone
                                {
                                    ItemNo = item.GetProperty("ItemNo").GetInt32(),
                                    Timezone = item.GetProperty("Timezone").GetInt32(),
                                    IsRas = item.GetProperty("IsRas").GetBoolean(),
                                    DevType = DeviceType.RasDoor
                                });
                            }
                        }

                        // Floors are read after doors, so a door failure also skips the floors.
                        if (record.ConfigData.Contains("AssignedFloors"))
                        {
                            // This throws if the text contains the floor key but the root has no
                            // such property.
                            items = doc.RootElement.GetProperty("AssignedFloors");
                            foreach (JsonElement item in items.EnumerateArray())
                            {
                                devAccess.Add(new ExpandedAssignedItemTimzone
                                {
                                    ItemNo = item.GetProperty("ItemNo").GetInt32(),
                                    Timezone = item.GetProperty("Timezone").GetInt32(),
                                    IsRas = item.GetProperty("IsRas").GetBoolean(),
                                    DevType = DeviceType.Floor
                                });
                            }
                        }
                    }
                    catch { }

                    // Each parsed door or floor becomes its own record, copying the row's
                    // controller, group and cardholder.
                    return devAccess.Select(dev => new CardholderDeviceAccessRecord
                    {
                        ControllerId = record.ControllerId,
                        MellalioName = record.MellalioName,
                        CardholderId = record.CardholderId,
                        DeviceNumber = dev.ItemNo,
                        DevType = dev.DevType,
                        Timezone = dev.Timezone
                    });
                })
                .ToList();
        }
        
        /// <summary>
        /// Groups records per controller, then per (device number, type), resolves names, applies
        /// the device filter and lists each device's cardholders. A controller appears only if at
        /// least one device group passes the filter.
        /// </summary>
        private async Task<List<CardholderDeviceAccess>> TransformCardholderDeviceAccessData(List<CardholderDeviceAccessRecord> cardholderDeviceAccessData, quadavanDbContext db, Device devFilter)
        {
            // Records are grouped by device number and type, so a door and a floor sharing a
            // number on one controller stay apart. The type picks the name lookup and the filter
            // match for the group.
            var controllerGroups = cardholderDeviceAccessData.GroupBy(r => r.ControllerId);
            var result = new List<CardholderDeviceAccess>();

            foreach (var controllerGroup in controllerGroups)
            {
                var controllerId = controllerGroup.Key;
                // Records group by number and type, so door 3 and floor 3 on one controller become
                // separate entries.
                var deviceGroups = controllerGroup.GroupBy(r => new { r.DeviceNumber, r.DevType });
                var deviceCardholders = new List<DeviceCardholders>();

                foreach (var deviceGroup in deviceGroups)
                {
                    var deviceNumber = deviceGroup.Key.DeviceNumber;
                    bool deviceMatched = false;
                    string deviceName = string.Empty;

                    // This is the same type as the group key.
                    var devType = deviceGroup.First().DevType;

                    // Floor groups look up a Floor device. RasDoor groups look up a door, falling
                    // back to a wireless lock. Any other type keeps an empty name.
                    if (devType == DeviceType.Floor)
                    {
                        deviceName = await GetFloorName(controllerId, deviceNumber, db);
                    }
                    else if (devType == DeviceType.RasDoor)
                    {
                        deviceName = await GetDoorName(controllerId, deviceNumber, db);
                    }

                    // A filter device that is not a controller replaces the name with its own. It
                    // matches only groups on its parent controller at its own address with a
                    // compatible type: the same type, a door-range type against a RasDoor group,
                    // or a WirelessLock against a RasDoor group.
                    if (devFilter != null && devFilter.Type != DeviceType.Controller)
                    {
                        deviceName = GetDeviceName(devFilter.Id, db);
                        deviceMatched = controllerId == devFilter.ParentId && deviceNumber == devFilter.Address &&
                            (devFilter.Type == devType || (devType == DeviceType.RasDoor && (int)devFilter.Type >= 20 && (int)devFilter.Type <= 32) ||
                            (devFilter.Type == DeviceType.WirelessLock && devType == DeviceType.RasDoor));
                    }

                    // The check passes when there is no filter or the filter device is a
                    // controller; otherwise only a matched group passes.
                    if (devFilter == null || devFilter.Type == DeviceType.Controller || deviceMatched)
                    {
                        // The same cardholder appears once per distinct MELLALIO and timezone pair on a
                        // device.
                        var cardholders = deviceGroup
                            .GroupBy(r => new { r.CardholderId, r.MellalioName, r.Timezone })
                            .Select(cardholderGroup => new CardholderGroup
                            {
                                CardholderName = GetCardholderName(cardholderGroup.Key.CardholderId, db),
                                MellalioName = cardholderGroup.Key.MellalioName,
                                TimezoneName = GetTimezoneName(controllerId, cardholderGroup.Key.Timezone, db)
                            })
                            .Distinct()
                            .ToList();

                        // Each device that passes gets one entry holding its deduplicated
                        // cardholder list.
                        deviceCardholders.Add(new DeviceCardholders
                        {
                            DeviceName = deviceName,
                            Cardholders = cardholders
                        });
                    }
                }

                // Controllers whose every device group was filtered out are left out of the
                // result.
                if (deviceCardholders.Any())
                {
                    // The controller name is looked up by device id, giving an empty string if it
                    // is unknown.
                    result.Add(new CardholderDeviceAccess
                    {
                        ControllerName = GetDeviceName(controllerId, db),
                        DeviceCardholders = deviceCardholders
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Takes the first device on the controller at this address whose type value is 20 through
        /// 32. If none exists and TcUtility.IsRasRange accepts the address, it looks for a wireless
        /// lock instead.
        /// </summary>
        private async Task<string> GetDoorName(int controllerId, int address, quadavanDbContext db)
        {
            var doorName = await db.Devices
                .Where(dev => dev.ParentId == controllerId && dev.Address == address && (int)dev.Type >= 20 && (int)dev.Type <= 32)
                .Select(dev => dev.Name)
                .FirstOrDefaultAsync();

            // Fallback: RAS doors may be stored as DeviceType.WirelessLock instead of a door type.
            if (doorName == null && TcUtility.IsRasRange(address))
                doorName = await GetDeviceName(controllerId, address, DeviceType.WirelessLock, db);

            // The result can be null when neither lookup finds a device.
            return doorName;
        }
        /// <summary>
        /// Returns the first Floor device at this address on the controller, or null.
        /// </summary>
        private async Task<string> GetFloorName(int controllerId, int address, quadavanDbContext db)
        {
            return await db.Devices
                .Where(dev => dev.ParentId == controllerId && dev.Address == address && (int)dev.Type == (int)DeviceType.Floor)
                .Select(dev => dev.Name)
                .FirstOrDefaultAsync();
        }
        /// <summary>
        /// Timezone 0 gives "24 hour" and 25 gives "In service". Any other number is looked up
        /// through a timezone holiday link with that record number on the controller, joined to a
        /// Timezone device, and is null when none exists.
        /// </summary>
        private string GetTimezoneName(int controllerId, int address, quadavanDbContext db)
        {
            return address switch
            {
                0 => "24 hour",
                25 => "In service",
                _ => (from link in db.TimezoneHolidayLinks
                      join dev in db.Devices on link.DeviceId equals dev.Id
                      where link.ControllerId == controllerId && link.RecordNo == address && dev.Type == DeviceType.Timezone
                      select dev.Name).FirstOrDefault()
            };
        }
        /// <summary>
        /// Adds a placeholder controller when the list is empty. A non-empty list is left
        /// unchanged.
        /// </summary>
        private void TransformEmptyReportData(List<CardholderDeviceAccess> data)
        {
            // If no data was found, insert an empty report
            if (data.Count() == 0)
            {
                data.Add(new CardholderDeviceAccess
                {
                    ControllerName = _localizationSource.GetString("NoResultFound"),
                    DeviceCardholders = new List<DeviceCardholders>()
                });
            }
        }

        /// <summary>
        /// Lists, per controller, each group and the names of the cardholders assigned to it,
        /// adding placeholders for empty results.
        /// </summary>
        public async Task<List<CardholdersInMellalio>> GetCardholderInMellalioRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Only the controller, group name and cardholder id are used later; ConfigData is
                // carried along but not parsed here.
                var cardholderDeviceAccessData = await QueryCardholderMellalioAssigns(parameters, db).Select(record => new CardholderDeviceAccessConfigData
                {
                    ControllerId = record.Value.ControllerId,
                    MellalioName = record.Key.Name,
                    CardholderId = record.Value.Id,
                    ConfigData = record.Value.QueryConfig
                }).ToListAsync();

                // Transform the data into a more structured format
                var result = this.TransformCardholdersInMellalio(cardholderDeviceAccessData, db);

                // Placeholders may be added at the controller, group or cardholder level; see that
                // overload.
                TransformEmptyReportData(result);

                return result;
            }
        }

        /// <summary>
        /// Groups rows by controller, then by group name, and lists the distinct cardholder ids as
        /// "LastName, FirstName". Two cardholders with the same formatted name collapse into one
        /// entry through DistinctBy.
        /// </summary>
        private List<CardholdersInMellalio> TransformCardholdersInMellalio(List<CardholderDeviceAccessConfigData> queryData, quadavanDbContext db)
        {
            var controllerGroups = queryData.GroupBy(r => r.ControllerId) ;
            var result = new List<CardholdersInMellalio>();

            foreach (var controllerGroup in controllerGroups)
            {
                var controllerId = controllerGroup.Key;
                // Groups are keyed by name alone, so two groups with the same name on one
                // controller merge.
                var mellalioGroups = controllerGroup.GroupBy(r => r.MellalioName) ;
                var mellalioCardholders = new List<MellalioCardholders>();

                foreach (var mellalioGroup in mellalioGroups)
                {
                    var mellalioName = mellalioGroup.Key;
                    var cardholders = mellalioGroup
                    .Select(t => t.CardholderId)
                    .Distinct()
                    .Select(cardholderGroup => new CardholderGroup
                        {
                            CardholderName = GetCardholderName(cardholderGroup, db)
                        }
                    ).ToList();

                    if (cardholders.Any())
                    {
                        mellalioCardholders.Add(new MellalioCardholders
                        {
                            MellalioName = mellalioName,
                            Cardholders = cardholders.DistinctBy(ch => ch.CardholderName).ToList()
                        });
                    }
                }

                // A controller is listed only if it has at least one group entry.
                if (mellalioCardholders.Any())
                {
                    result.Add(new CardholdersInMellalio
                    {
                        ControllerName = GetDeviceName(controllerId, db),
                        MellalioCardholders = mellalioCardholders
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Checks three levels in order and stops at the first empty one: no controllers, then no
        /// groups on the first controller, then no cardholders in its first group. Only the first
        /// controller and its first group are checked.
        /// </summary>
        private void TransformEmptyReportData(List<CardholdersInMellalio> data)
        {
            // If no data was found, insert an empty report
            if (data.Count() == 0)
            {
                data.Add(new CardholdersInMellalio
                {
                    ControllerName = _localizationSource.GetString("NoResultFound"),
                    MellalioCardholders = new List<MellalioCardholders>()
                });

                // Returns at once so the checks below never look at the placeholder.
                return;
            }
            else if (data.FirstOrDefault()?.MellalioCardholders.Count == 0)
            {
                // The placeholder group has an empty cardholder list.
                data.FirstOrDefault().MellalioCardholders.Add(
                    new MellalioCardholders
                    {
                        MellalioName = _localizationSource.GetString("NoResultFound"), Cardholders = new List<CardholderGroup>()
                    }
                );
            }
            else if (data.FirstOrDefault()?.MellalioCardholders.FirstOrDefault()?.Cardholders.Count == 0)
            {
                // The placeholder text goes into the first group's cardholder list.
                data.FirstOrDefault()
                    .MellalioCardholders.FirstOrDefault()
                    .Cardholders.Add(new CardholderGroup { CardholderName = _localizationSource.GetString("NoResultFound") });
            }
        }

        /// <summary>
        /// Lists the UAG-linked, undeleted cardholders of each undeleted UAG, ordered by UAG name,
        /// last name and id. The output limit counts cardholder rows, not UAGs.
        /// </summary>
        public async Task<List<CardholdersInUag>> GetCardholdersInUagRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var cardholdersInUags = await
                            db.UnifiedAccessGroups.Join(
                                db.CardHolders,
                                uag => uag.Id,
                                cardholder => cardholder.UAGId,
                                (uag, cardholder) => new { uag, cardholder }
                            ).Where(t =>
                                t.uag.IsDeleted == false &&
                                t.cardholder.IsDeleted == false &&
                                t.cardholder.UAGLinked == true
                            ).OrderBy(t => t.uag.Name)
                            .ThenBy(t => t.cardholder.LastName)
                            .ThenBy(t => t.cardholder.Id)
                            .Select(t => new UagAndCardholder
                            {
                                UagName = t.uag.Name,
                                CardholderName = string.Format("{0}, {1}", t.cardholder.LastName, t.cardholder.FirstName)
                            })
                            .Take(GetOutputLimit(parameters))
                            .ToListAsync();

                // LINQ GroupBy keeps the order of first occurrence, so UAGs stay sorted by name
                // and their cardholders by last name.
                var result = cardholdersInUags.GroupBy(item => item.UagName)
                    .Select(group => new
                    {
                        UagName = group.Key,
                        CardholderNames = group.Select(item => item.CardholderName).ToList()
                    })
                    .ToList();

                // Converts each UAG's names into ReportCardholderName entries.
                var finalResult = new List<CardholdersInUag>();

                foreach (var item in result)
                {
                    var cardholderNames = new List<ReportCardholderName>();

                    foreach (var name in item.CardholderNames)
                    {
                        cardholderNames.Add(new ReportCardholderName { CardholderName = name });
                    }

                    finalResult.Add(new CardholdersInUag { UagName = item.UagName, CardholderNames = cardholderNames });

                }

                // Handle empty result set by adding a record with localized message
                if (finalResult.Count() == 0)
                {
                    // An empty result gets a single UAG entry with the localized placeholder name
                    // and no cardholders.
                    finalResult.Add(new CardholdersInUag { UagName = _localizationSource.GetString("NoResultFound"), CardholderNames = new List<ReportCardholderName>() });
                }
                return finalResult;
            }
        }

        /// <summary>
        /// Lists undeleted, non-exempt cardholders whose activity record has a warning raised or is
        /// expired, ordered by activity timestamp, with a day count and an expiry label.
        /// </summary>
        public async Task<List<InactiveCardholder>> GetInactiveCardholderRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // compareDate is UtcNow minus the span returned by
                // TcUtility.GetTimeSpanForTomorrow, and days are counted up to it.
                var compareDate = DateTime.UtcNow - TcUtility.GetTimeSpanForTomorrow();

                // DaysInactive is the SQL day difference from the timestamp to compareDate, and 0
                // when the timestamp is not earlier. Expired shows "True" when the flag is set and
                // "Pending" otherwise.
                var results = await
                    db.CardholderActivities.Join(
                        db.CardHolders,
                        ca => ca.CardholderId,
                        cardholder => cardholder.Id,
                        (ca, cardholder) => new { ca, cardholder }
                    ).Where(t =>
                        t.cardholder.IsDeleted == false &&
                        (
                            t.ca.WarningRaised != null || t.ca.Expired == true
                        ) &&
                        t.cardholder.InactivityExempted != true
                    ).OrderBy(t => t.ca.TimeStamped)
                    .ThenBy(t => t.cardholder.LastName)
                    .ThenBy(t => t.cardholder.Id)
                    .Select(t => new InactiveCardholder
                    {
                        CardholderName = String.Format("{0} {1}", t.cardholder.FirstName, t.cardholder.LastName),
                        DaysInactive = t.ca.TimeStamped < compareDate ? EF.Functions.DateDiffDay(t.ca.TimeStamped, compareDate) : 0,
                        Expired = t.ca.Expired == true ? "True" : "Pending",
                    })
                    .Take(GetOutputLimit(parameters))
                    .ToListAsync();

                // An empty result gets a single placeholder row with only the name set.
                if (results.Count() == 0)
                {
                    results.Add(new InactiveCardholder { CardholderName = _localizationSource.GetString("NoResultFound") });
                }

                return results;
            }
        }

        /// <summary>
        /// Looks up a door name by device UID in the shared CachedManager cache instead of the
        /// database, returning an empty string for an empty UID or an unknown device.
        /// </summary>
        private static string GetDoorName(string deviceUid)
        {
            string name = String.Empty;

            if (!String.IsNullOrEmpty(deviceUid))
            {
                var info = CachedManager.Instance.GetDeviceInfo(deviceUid);

                if (info != null)
                {
                    name = info.Name;
                }
            }

            return name;
        }

        /// <summary>
        /// Transforms report data into a structured format
        /// </summary>
        /// <param name="records">The records to transform</param>
        /// <param name="db">Database context for fetching additional data</param>
        /// <returns>A list of transformed report objects</returns>
        public List<RegionOccupancyReportDto> TransformData(List<RegionOccupancyDto> records, quadavanDbContext db)
        {
            // This method groups the records by region and organizes cardholder details
            var groupedByRegion = records
                .GroupBy(record => new { record.Name, record.Notes, record.CardholdersInRegion })
                .Select(group => new RegionOccupancyReportDto
                {
                    Name = group.Key.Name,
                    Notes = group.Key.Notes,
                    CardholdersInRegion = group.Key.CardholdersInRegion,
                    CardholderActivities = group
                        .GroupBy(record => new {
                            FirstName = record.FirstName,
                            LastName = record.LastName,
                            DateTimeEntered = record.DateTimeEntered,
                            DoorName = record.DoorName
                        })
                        .Select(detailsGroup => new CardholderActivityDetails
                        {
                            FirstName = detailsGroup.Key.FirstName,
                            LastName = detailsGroup.Key.LastName,
                            DateTimeEntered = detailsGroup.Key.DateTimeEntered,
                            DoorName = detailsGroup.Key.DoorName,
                        })
                        .ToList()
                })
                .ToList();

            // Regions are grouped by name, notes and occupancy count together. Within a region,
            // rows with the same first name, last name, entry time and door collapse into one
            // activity.
            return groupedByRegion;
        }
        
        /// <summary>
        /// Constructor for ReportService
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="localizationManager">Localization manager</param>
        /// <param name="tempFileCacheManager">Temporary file cache manager</param>
        /// <param name="serviceProvider">Service provider for creating scopes</param>
        public ReportService(ILogger<ReportService> logger, ILocalizationManager localizationManager, 
            ITempFileCacheManager tempFileCacheManager, IServiceProvider serviceProvider)
                : base("lordavo.ReportService", "report.*", null, "topic")
        {
            // The constructor only stores its dependencies; the base constructor gets the
            // service's fixed queue settings.
            _logger = logger;
            // Looks up the localization source by the name "quadavan", which every localized
            // string in this class comes from.
            _localizationSource = localizationManager.GetSource("quadavan");
            _tempFileCacheManager = tempFileCacheManager;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Handles one queue message inside its own DI scope. A null reference is logged as a
        /// warning for an invalid request; any other exception is logged as an error. The method
        /// returns true on every path, including failures.
        /// </summary>
        protected override async Task<bool> OnMessageReceived(string routingKey, string qMessage)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                // The emailer is resolved from the per-message scope so it is disposed with the
                // scope.
                var emailer = scope.ServiceProvider.GetRequiredService<ILordavoUserEmailer>();
                try
                {
                    // The message is first read with an object body, only to get the header's
                    // message type.
                    var msg = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);
                    // A missing header throws NullReferenceException here, which is logged as an
                    // invalid request.
                    if ((MessageType)msg.Header.MessageType == MessageType.EmailSend)
                    {
                        // An email message is deserialized a second time with its concrete body
                        // type.
                        var email = JsonSerializer.Deserialize<IpcMsg<SendPlainEmailMsg>>(qMessage).Body;
                        // Mail is sent only when there is a body and a non-blank recipient; a null
                        // subject or body becomes an empty string.
                        if (email != null && !string.IsNullOrWhiteSpace(email.To))
                            await emailer.SendPlainEmailAsync(email.To, email.Subject ?? string.Empty, email.Body ?? string.Empty);
                    }
                    else
                    {
                        // Any other message type is treated as a report template.
                        var message = JsonSerializer.Deserialize<IpcMsg<ReportTemplate>>(qMessage);
                        var body = message.Body;

                        // Get the appropriate handler using the factory
                        IReportHandler handler = ReportFactory.Instance.CreateReportHandler(
                            body.ReportType,
                            _logger,
                            _localizationSource,
                            _tempFileCacheManager,
                            this,
                            emailer);

                        // The factory returns null for a report type it does not know, which is
                        // logged instead of being run.
                        if (handler != null)
                        {
                            await handler.Run(body.Parameters, body.ReportType, body.AutomationName);
                        }
                        else
                        {
                            // Unknown report types are only logged as a warning.
                            _logger.LogWarning($"{this} OnMessageReceived(), no report handler for {body.ReportType}.");
                        }
                    }

                }
                catch (System.NullReferenceException ex)
                {
                    // Null references, such as a message with no body, are logged as warnings
                    // rather than errors.
                    _logger.LogWarning($"Invalid {this} request, {ex.Message}, {ex.StackTrace}");
                }
                catch (Exception ex)
                {
                    // Every other failure, including bad JSON or a handler exception, is logged
                    // and swallowed.
                    _logger.LogError($"{this} OnMessageReceived(), {ex.Message} {ex.StackTrace}.");
                }
            }

            // The message is reported as handled whatever the outcome above.
            return true;
        }

        /// <summary>
        /// Uses the OutputLimit parameter when one is present, otherwise 1000.
        /// </summary>
        public int GetOutputLimit(IList<ActionParameter> parameters)
        {
            return parameters.ParseParameterNumber(ActionParameterType.OutputLimit) ?? 1000;
        }

        /// <summary>
        /// Returns one flat row per UAG-linked cardholder, named "FirstName LastName" in this
        /// report, with the same filters, ordering and limit as the grouped UAG report.
        /// </summary>
        public async Task<List<UAGSummary>> GetUagRecords(IList<ActionParameter> parameters)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Single query to fetch all UAGs and their Cardholders
                var records = await db.UnifiedAccessGroups
                    .Join(
                        db.CardHolders,
                        uag => uag.Id,
                        cardholder => cardholder.UAGId,
                        (uag, cardholder) => new { uag, cardholder }
                    )
                    .Where(t =>
                        t.uag.IsDeleted == false &&
                        t.cardholder.IsDeleted == false &&
                        t.cardholder.UAGLinked == true
                    )
                    .OrderBy(t => t.uag.Name)
                    .ThenBy(t => t.cardholder.LastName)
                    .ThenBy(t => t.cardholder.Id)
                    .Select(t => new UAGSummary
                    {
                        UagName = t.uag.Name,
                        CardholderName = String.Format("{0} {1}", t.cardholder.FirstName, t.cardholder.LastName)
                    })
                    .Take(GetOutputLimit(parameters))
                    .ToListAsync();

                // Handle empty result set by adding a record with localized message
                if (records.Count == 0) {
                    // An empty result gets a placeholder row whose UAG name is the localized
                    // "NoResultFound".
                    records.Add(new UAGSummary { UagName = _localizationSource.GetString("NoResultFound") });
                }
                
                return records;
            }
        }

        /// <summary>
        /// ExtraInfo arrives holding the cipher text of the card number. It is decrypted and parsed
        /// as an unsigned number, and 0 is used when parsing fails. Only after that is ExtraInfo
        /// overwritten with "LastName, FirstName", so the order of these steps matters.
        /// </summary>
        private void TransformAssignedCardDto(CredentialForViewDto item)
        {
            if (!ulong.TryParse(CryptoPrivate.DecryptCypherText(item.ExtraInfo), out var cardNo))
                cardNo = 0;
            item.CardNo = cardNo;
            item.ExtraInfo = item.CardHolderLastName + ", " + item.CardHolderFirstName;
            // The localization key is the CardTechnology enum name for the stored value. A value
            // with no enum member gives its number as the key.
            item.TechnologyText = _localizationSource.GetString($"{(CardTechnology)item.Technology}");
        }
    }
}
