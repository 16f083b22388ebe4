using Abp.Application.Services.Dto;
using Abp.Domain.Entities;
using Abp.Localization;
using Abp.Localization.Sources;
using MiniExcelLibs;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using ServiceCore.Shared.Common;
using ServiceCore.Shared.Database;
using ServiceCore.Shared.Messages;
using quadavan.Application.Shared;
using quadavan.Authorization.Users;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;


namespace quadavan.Services
{
    public partial class ReportService
    {
#if false // repeat of the fields, constructor, OnMessageReceived (of the older UmsServiceBase version), GetOutputLimit, GetUagRecords and GetAssignedCredentialRecords in ReportService.cs (the copies built)
        private readonly ILogger _logger;
        private readonly ILocalizationSource _localizationSource;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private readonly IServiceProvider _serviceProvider;

        public ReportService(ILogger<ReportService> logger, ILocalizationManager localizationManager
            , ITempFileCacheManager tempFileCacheManager, IServiceProvider serviceProvider
            ) 
            : base("quadavan.ReportService", true)
        {
            _logger = logger;
            _localizationSource = localizationManager.GetSource("quadavan");
            _tempFileCacheManager = tempFileCacheManager;
            _serviceProvider = serviceProvider;

        }


        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            using (var serviceScope = _serviceProvider.CreateScope())
            {
                var emailer = serviceScope.ServiceProvider.GetRequiredService<ILordavoUserEmailer>();

                try
                {
                    // This first parse only checks that the body is valid JSON in the message
                    // envelope; a malformed body throws here and goes to the general catch before
                    // any handler is chosen.
                    JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                    // The body is decoded a second time, now typed as a report template, so the
                    // report type, parameters and automation name can be read. A missing body
                    // raises NullReferenceException, which is logged as an invalid request.
                    var definition = JsonSerializer.Deserialize<IpcMsg<ReportTemplate>>(Encoding.UTF8.GetString(ea.Body.ToArray())).Body;
                    // The factory may return null for an unknown report type; that case is only
                    // logged, so the message is still acknowledged.
                    var handler = ReportFactory.Instance.CreateReportHandler(definition.ReportType, _logger, _localizationSource, _tempFileCacheManager, this, emailer);
                    if (handler != null)
                        await handler.Run(definition.Parameters, definition.ReportType, definition.AutomationName);
                    else
                        _logger.LogWarning(this + " OnMessageReceived(), no report handler for " + definition.ReportType + ". !!!!!");

                }
                catch (NullReferenceException ne)
                {
                    // A null anywhere in the decoded request counts as a bad request: it is
                    // logged, not rethrown, and the reply below still goes out.
                    _logger.LogWarning($"Invalid {this.ToString()} request, {ne.Message}, {ne.StackTrace} !!!!!");
                }
                catch (Exception e)
                {
                    // Other exceptions are logged and rethrown after the reply is sent, so the
                    // failure still reaches the base class's receive loop.
                    _logger.LogInformation(this + " OnMessageReceived(), " + e.Message + " " + e.StackTrace + ". !!!!!");
                    throw;
                }
                finally
                {
                    // Runs on success, on an invalid request and on a rethrown failure, so the
                    // sender always gets "Ok" and never waits for a reply that does not come.
                    await _rmq.ReplyToClient(ea, "Ok");
                }
            }
        }

        //Get the output limit provided if any. If no output limit is provided it returns 1000
        public int GetOutputLimit(IList<ActionParameter> parameters)
        {
            // A missing or unparsable OutputLimit parameter falls back to 1000 rows. Every query
            // that calls this applies the limit after ordering.
            return ControlHelper.ParseParameterNumber(parameters, ActionParameterType.OutputLimit) ?? 1000;
        }

        public async Task<List<UAGSummary>> GetUagRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();

            return await db.UnifiedAccessGroups
                .Join(db.Devices,
                      ag => ag.ControllerId,
                      cont => cont.Id,
                      (ag, cont) => new { ag, cont })
                .Where(h => !h.ag.IsDeleted && !h.cont.IsDeleted)
                .OrderBy(h => h.cont.Name)
                .Select(h => new UAGSummary
                {
                    UagName = h.ag.Name,
                    Id = h.ag.Id,
                    ControllerName = h.cont.Name,
                })
                .Take(GetOutputLimit(parameters))
                .ToListAsync();
        }

        public async Task<List<CredentialForViewDto>> GetAssignedCredentialRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            return await db.CredentialUserAssociations
                .Include(cua => cua.Credential)
                .Include(cua => cua.CardHolder)
                .Select(cua => new CredentialForViewDto()
                {
                    Credential = ObjectMapper.Map<CredentialDto>(cua.Credential),
                    CardHolderFullName = cua.CardHolder.FirstName + " " + cua.CardHolder.LastName,
                    CardHolderLastName = cua.CardHolder.LastName,
                    CardHolderFirstName = cua.CardHolder.FirstName,
                    LocatedIn = cua.CardHolder.GetLocationName(),
                    OccupancyStatus = CommonUtility.IfZoneVisitor(cua.CardHolder.ControllersList, (int)cua.CardHolder.ZoneId) ? _localizationSource.GetString("Visitor") : _localizationSource.GetString("Occupant"),
                    ExpiryDate = cua.CardHolder.GetLinkExpiry(),
                    Status = cua.CardHolder.Status,
                    CardholderId = cua.CardHolder.Id,
                    UserNumber = cua.CardHolder.UserNumber,
                    ExtraInfo = cua.Credential.ExtraInfo,
                    Technology = cua.Credential.Technology
                })
                .ToListAsync();
        }
#endif

        private void PostProcessCredentialData(CredentialForViewDto item)
        {
            // If decryption gives text that is not a number, TryParse fails and the card number
            // becomes 0 rather than throwing.
            _ = ulong.TryParse(CryptoPrivate.DecryptCypherText(item.ExtraInfo), out var ExtraCode);
            item.CardNo = (ulong)ExtraCode;
            // ExtraInfo is overwritten with "Last, First" only after the encrypted value has been
            // read above, so these two lines must stay in this order.
            item.ExtraInfo = item.CardHolderLastName + ", " + item.CardHolderFirstName;
            // The technology value is used as an enum name, and that name is the localization key.
            item.TechnologyText = _localizationSource.GetString($"{(CardTechnology)item.Technology}");
        }

#if false // repeat of GetMellalioRecords to TransformData (the report queries and their helpers) in ReportService.cs (the copies built)
        public async Task<List<MELLALIOSummary>> GetMellalioRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();

            List<MELLALIOSummary> result = null;
            result = await db.ControllerAccessGroups
                .Join(db.Devices,
                      mellalio => mellalio.ControllerId,
                      cont => cont.Id,
                      (mellalio, cont) => new { mellalio, cont })
                .Where(h => !h.mellalio.IsDeleted && !h.cont.IsDeleted)
                .OrderBy(h => h.cont.Name)

                .Select(h => new MELLALIOSummary
                {
                    MellalioName = h.mellalio.Name,
                    Id = h.mellalio.Id,
                    ControllerId = h.mellalio.ControllerId,
                    AlarmGroupNo = h.mellalio.AlarmGroupNo,
                    DoorGroupNo = h.mellalio.DoorGroupNo,
                    FloorGroupNo = h.mellalio.FloorGroupNo,
                    ControllerName = h.cont.Name
                })
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            #region No result found
            // An empty result gets one placeholder row holding the localized "NoResultFound" text,
            // so the report always has at least one line.
            if (result.Count() == 0)
            {
                result.Add(new MELLALIOSummary() { MellalioName = _localizationSource.GetString("NoResultFound") });
            }
            else
            {
                foreach (var item in result)
                {
                    // Group names are looked up only for real rows; the placeholder row has no
                    // controller to look them up against.
                    await AddNameToDto(item, db);
                }
            }
            #endregion
            return result;
        }



        protected async Task AddNameToDto(MELLALIOSummary item, quadavanDbContext db)
        {
            // A group number of 0 or less means no group of that kind is assigned, so its name
            // stays null.
            if (item.DoorGroupNo > 0)
            {
                item.DoorGroupName = await GetDeviceName(item.ControllerId, item.DoorGroupNo, DeviceType.DoorGroup, db);
            }
            if (item.AlarmGroupNo > 0)
            {
                item.AlarmGroupName = await GetDeviceName(item.ControllerId, item.AlarmGroupNo, DeviceType.AlarmGroup, db);
            }
            if (item.FloorGroupNo > 0)
            {
                item.FloorGroupName = await GetDeviceName(item.ControllerId, item.FloorGroupNo, DeviceType.FloorGroup, db);
            }
        }

        private async Task<string> GetDeviceName(int controllerId, int address, DeviceType deviceType, quadavanDbContext db)
        {
            var item = await GetDeviceByAddress(new GetDeviceByAddressInput
            {
                ControllerId = controllerId,
                Address = address,
                DeviceType = deviceType
            }, db);

            if (item != null)
            {
                return item.Name;
            }
            return null;
        }

        private async Task<UmsDeviceCommonDto> GetDeviceByAddress(GetDeviceByAddressInput input, quadavanDbContext db)
        {
            // Devices are matched by parent controller, address and type together, because the
            // same address can be used on other controllers or by other device types.
            var device = await db.Devices.FirstOrDefaultAsync(x => x.ParentId == input.ControllerId && x.Address == input.Address && x.Type == input.DeviceType);
            if (device != null)
            {
                return new UmsDeviceCommonDto
                {
                    Id = device.Id,
                    Name = device.Name,
                    ControllerId = device.ParentId,
                    Address = device.Address,
                };
            }
            return null;
        }

        public async Task<List<CardholderAccess>> GetCardholderAccessRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();

            // Rows missing a MELLALIO or UAG name, or holding a zero cardholder, controller or user
            // number, are left out before grouping.
            var cardholderAccessData = await db.CardholderAccessRecords
                .Where(q => q.MellalioName != null && q.UagName != null && q.CardholderId != 0 && q.ControllerId != 0 && q.UserNumber != 0)
                .OrderBy(q => q.ControllerId)     // Sort by ControllerId
                .ThenBy(q => q.UagName)           // Sort by UagName
                .ThenBy(q => q.MellalioName)           // Sort by MellalioName
                .ThenBy(q => q.CardholderId)    // Sort by CardholderId
                .ToListAsync();
            var result = TransformCardholderAccessData(cardholderAccessData, db);

            return result;
        }

        public List<CardholderAccess> TransformCardholderAccessData(List<CardholderAccessRecord> accessRecords, quadavanDbContext db)
        {
            // One output row per cardholder and UAG pair. Inside it, records are grouped by
            // controller and MELLALIO, and their user numbers are joined with commas, for example "12,
            // 15".
            return accessRecords.GroupBy(record => new { record.CardholderId, record.UagName })
                .Select(group => new CardholderAccess
                {
                    CardholderName = GetCardholderName(group.Key.CardholderId, db),
                    UagName = group.Key.UagName,
                    CardholderDetails = group.GroupBy(record => new { record.ControllerId, record.MellalioName }) // Grouping by ControllerId and MellalioName
                    .Select(detailsGroup => new CardholderDetails
                    {
                        ControllerName = GetDeviceName(detailsGroup.Key.ControllerId, db),
                        MellalioName = detailsGroup.Key.MellalioName,
                        UserNumbers = string.Join(", ", detailsGroup.Select(record => record.UserNumber).ToList())
                    }).Distinct().ToList()
                }).Distinct().ToList();
        }

        /// <summary>
        /// Synchronous lookup by primary key. Id 0 or a missing context gives an empty string, not
        /// null.
        /// </summary>
        public static string GetDeviceName(int deviceId, quadavanDbContext db)
        {
            if (deviceId != 0 && db != null)
            {
                var item = db.Devices.Find(deviceId);
                if (item != null)
                {
                    return item.Name;
                }
            }
            // Return this value for system default
            return string.Empty;
        }

        /// <summary>
        /// The name is formatted as "Last, First". Id 0 or an unknown cardholder gives an empty
        /// string.
        /// </summary>
        public static string GetCardholderName(int cardholderId, quadavanDbContext db)
        {
            if (cardholderId != 0 && db != null)
            {
                var item = db.CardHolders.Find(cardholderId);
                if (item != null)
                {
                    return item.LastName + ", " + item.FirstName;
                }
            }
            // Return this value for system default
            return string.Empty;
        }

        public async Task<List<CardholderDeviceAccess>> GetCardholderDeviceAccessRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Extract config data
            var devFilter = ControlHelper.GetParameterDevices(parameters).FirstOrDefault();

            // Each stored ConfigData row is expanded into one record per assigned door or floor
            // before the records are grouped by device.
            var cardholderDeviceAccessData = TransformCardholderDeviceAccessConfigData(await db.CardholderAccessRecords
                .OrderBy(q => q.ControllerId) // Sort by ControllerId
                .ThenBy(q => q.MellalioName)        // Sort by MellalioName
                .ThenBy(q => q.CardholderId)   // Sort by Cardholder
                .Select(q => new CardholderDeviceAccessConfigData
                {
                    ControllerId = q.ControllerId,
                    MellalioName = q.MellalioName,
                    CardholderId = q.CardholderId,
                    ConfigData = q.ConfigData
                })
                .ToListAsync(), db);
            var result = await TransformCardholderDeviceAccessData(cardholderDeviceAccessData, db, devFilter);
            TransformEmptyReportData(result);

            return result;
        }

        /// <summary>
        /// Function to breakdown the configData into the device accesses contained withing the ConfigData JSON
        /// This flattens the data for each device into CardholderDeviceAccess Record which will facilitate processing in async task handlers
        /// </summary>
        /// <param name="accessRecords"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public List<CardholderDeviceAccessRecord> TransformCardholderDeviceAccessConfigData(List<CardholderDeviceAccessConfigData> accessRecords, quadavanDbContext db)
        {
            return accessRecords.SelectMany(record =>
                {
                    // Extract assigned floors and doors from ConfigData JSON
                    var expandedAssignedItems = new List<ExpandedAssignedItemTimzone>();
                    // Any parse or shape error in a record's ConfigData is swallowed. The items
                    // added before the error are kept, so a bad record can show partial access or
                    // none.
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(record.ConfigData);
                        // The raw-text check avoids calling GetProperty on a missing key, which
                        // would throw and drop the doors as well as the floors of this record.
                        if (record.ConfigData.Contains("AssignedDoors"))
                        {
                            var assignedDoors = document.RootElement.GetProperty("AssignedDoors");
                            foreach (var door in assignedDoors.EnumerateArray())
                            {
                                expandedAssignedItems.Add(new ExpandedAssignedItemTimzone
                                {
                                    ItemNo = door.GetProperty("ItemNo").GetInt32(),
                                    Timezone = door.GetProperty("Timezone").GetInt32(),
                                    IsRas = door.GetProperty("IsRas").GetBoolean(),
                                    DevType = DeviceType.Door
                                });
                            }
                        }
                        if (record.ConfigData.Contains("AssignedFloors")) // Cater for old cards without assigned floors
                        {
                            var assignedFloors = document.RootElement.GetProperty("AssignedFloors");
                            foreach (var floor in assignedFloors.EnumerateArray())
                            {
                                expandedAssignedItems.Add(new ExpandedAssignedItemTimzone
                                {
                                    ItemNo = floor.GetProperty("ItemNo").GetInt32(),
                                    Timezone = floor.GetProperty("Timezone").GetInt32(),
                                    IsRas = floor.GetProperty("IsRas").GetBoolean(),
                                    DevType = DeviceType.Floor
                                });
                            }
                        }
                    }
                    catch
                    {
                        // Catch and ignore exceptions
                    }

                    // Create CardholderDeviceAccess records from expanded items
                    return expandedAssignedItems.Select(dev => new CardholderDeviceAccessRecord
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

        private async Task<List<CardholderDeviceAccess>> TransformCardholderDeviceAccessData(List<CardholderDeviceAccessRecord> cardholderDeviceAccessData, quadavanDbContext db, Device devFilter)
        {
            var groupedByController = cardholderDeviceAccessData.GroupBy(r => r.ControllerId);
            var result = new List<CardholderDeviceAccess>();
            foreach (var controllerGroup in groupedByController)
            {
                var controllerId = controllerGroup.Key;
                // Devices are grouped by number and type, so a door and a floor that share a number
                // on one controller stay in separate groups.
                var groupedByDevice = controllerGroup.GroupBy(r => new { r.DeviceNumber, r.DevType });
                var deviceCardholders = new List<DeviceCardholders>();
                foreach (var deviceGroup in groupedByDevice)
                {
                    var deviceNumber = deviceGroup.Key.DeviceNumber;
                    var deviceMatched = false;
                    var deviceName = string.Empty;
                    var devType = deviceGroup.First().DevType;

                    // Device name lookup
                    if (devType == DeviceType.Floor)
                    {
                        deviceName = await GetFloorName(controllerId, deviceNumber, db);
                    }
                    else if (devType == DeviceType.Door)
                    {
                        deviceName = await GetDoorName(controllerId, deviceNumber, db);
                    }

                    // With a device filter, the shown name comes from the filtered device itself
                    // and replaces the name looked up above.
                    if (devFilter != null && devFilter.Type != DeviceType.Unknown)
                    {
                        deviceName = GetDeviceName(devFilter.Id, db);
                        // A Door record still matches a filter whose type is one of Door1 to
                        // Door8, or RAS. Any other type mismatch skips the device.
                        if (devFilter.Type != devType &&
                            !(devType == DeviceType.Door && devFilter.Type >= DeviceType.Door1 && devFilter.Type <= DeviceType.Door8) &&
                            !(devFilter.Type == DeviceType.RAS && devType == DeviceType.Door))
                        {
                            continue;
                        }
                        // The filter device's parent must be this controller, and its address must
                        // equal this device number.
                        if (controllerId != devFilter.ParentId
                            || deviceNumber != devFilter.Address)
                        {
                            continue;
                        }
                        deviceMatched = true;
                    }

                    if (devFilter == null || devFilter.Type == DeviceType.Unknown || deviceMatched)
                    {
                        // Group cardholders by CardholderId-MellalioName-Timezone combination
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

                        deviceCardholders.Add(new DeviceCardholders
                        {
                            DeviceName = deviceName,
                            Cardholders = cardholders
                        });
                    }
                }

                // Check if we have any data before adding the controller group, otherwise excel generation using miniExcel will fail
                if (deviceCardholders.Any())
                {
                    result.Add(new CardholderDeviceAccess
                    {
                        ControllerName = GetDeviceName(controllerId, db),
                        DeviceCardholders = deviceCardholders
                    });
                }
            }
            return result;
        }


        private async Task<string> GetDoorName(int controllerId, int address, quadavanDbContext db)
        {
            var devName = await db.Devices
                    .Where(dev => dev.ParentId == controllerId && dev.Address == address && dev.Type >= DeviceType.Door1 && dev.Type <= DeviceType.Door8)
                    .Select(dev => dev.Name).FirstOrDefaultAsync();

            // If no Door1 to Door8 device exists at the address, an address in the RAS range is
            // looked up as a RAS device. Otherwise the name stays null.
            if (devName == null)
            {
                if (TcUtility.IsRasRange(address))
                {
                    devName = await GetDeviceName(controllerId, address, DeviceType.RAS, db);
                }
            }
            return devName;
        }
        private async Task<string> GetFloorName(int controllerId, int address, quadavanDbContext db)
        {
            // A floor number can belong to either a Floor or a Lift device; the first one found is
            // used.
            return await db.Devices
                    .Where(dev => dev.ParentId == controllerId && dev.Address == address && (dev.Type == DeviceType.Floor || dev.Type == DeviceType.Lift))
                    .Select(dev => dev.Name).FirstOrDefaultAsync();
        }

        private string GetTimezoneName(int controllerId, int address, quadavanDbContext db)
        {
            // Timezone 0 and 25 have fixed labels and are never looked up; other numbers are
            // matched by record number on this controller.
            if (address == 0)
            {
                return "24 hour";
            }
            else if (address == 25)
            {
                return "In service";
            }

            // Retrieve timezone Name
            var timezoneName = db.TimezoneHolidayLinks
                .Join(db.Devices,
                     link => link.DeviceId,
                     dev => dev.Id,
                     (link, dev) => new { link, dev })
                .Where(h => h.link.ControllerId == controllerId && h.link.RecordNo == address && h.dev.Type == DeviceType.TimezoneType)
                .Select(h => h.dev.Name)
                .FirstOrDefault();
            return timezoneName;
        }

        /// <summary>
        /// An empty report gets one placeholder controller row with an empty device list.
        /// </summary>
        private void TransformEmptyReportData(List<CardholderDeviceAccess> data)
        {
            // Check if data is empty
            if (data.Count() == 0)
            {
                data.Add(new CardholderDeviceAccess() { ControllerName = _localizationSource.GetString("NoResultFound"), DeviceCardholders = new List<DeviceCardholders>() });
            }
        }

        public async Task<List<CardholdersInMellalio>> GetCardholderInMellalioRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Extract config data
            var devFilter = ControlHelper.GetParameterDevices(parameters).FirstOrDefault();

            // Query the CardholderAccessRecords and sort by ControllerId
            var queryData = await db.CardholderAccessRecords
                .OrderBy(q => q.ControllerId) // Sort by ControllerId
                .ThenBy(q => q.MellalioName)        // Sort by MellalioName
                .ThenBy(q => q.CardholderId)   // Sort by Cardholder
                .Select(q => new CardholderDeviceAccessConfigData
                {
                    ControllerId = q.ControllerId,
                    MellalioName = q.MellalioName,
                    CardholderId = q.CardholderId,
                    ConfigData = q.ConfigData
                })
                .ToListAsync();
            var result = TransformCardholdersInMellalio(queryData, db);
            TransformEmptyReportData(result);
            return result;
        }

        private List<CardholdersInMellalio> TransformCardholdersInMellalio(List<CardholderDeviceAccessConfigData> queryData, quadavanDbContext db)
        {
            var groupedByController = queryData.GroupBy(r => r.ControllerId);
            var result = new List<CardholdersInMellalio>();
            foreach (var controllerGroup in groupedByController)
            {
                var controllerId = controllerGroup.Key;
                var groupedByMellalio = controllerGroup.GroupBy(r => r.MellalioName);
                var mellalioCardholders = new List<MellalioCardholders>();
                foreach (var mellalioGroup in groupedByMellalio)
                {
                    var mellalioName = mellalioGroup.Key;
                    // A cardholder seen in several records of one MELLALIO is listed once. Further
                    // down, names are de-duplicated too, so two different cardholders with the
                    // same formatted name show as one entry.
                    var cardholders = mellalioGroup.GroupBy(r => r.CardholderId)
                        .Select(cardholderGroup => new CardholderGroup
                        {
                            CardholderName = GetCardholderName(cardholderGroup.Key, db)
                        }).ToList();
                    if (cardholders.Any())
                        mellalioCardholders.Add(new MellalioCardholders
                        {
                            MellalioName = mellalioName,
                            Cardholders = cardholders.DistinctBy(ch => ch.CardholderName).ToList()
                        });
                }
                if (mellalioCardholders.Any())
                // Check if we have any data before adding the controller group, otherwise excel generation using miniExcel will fail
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

        private void TransformEmptyReportData(List<CardholdersInMellalio> data)
        {
            // Check if data is empty or if CardholdersInMellalio does not have MellalioCardholders
            if (data.Count() == 0)
            {
                data.Add(new CardholdersInMellalio() { ControllerName = _localizationSource.GetString("NoResultFound"), MellalioCardholders = new List<MellalioCardholders>() });
            }
            else if (data.FirstOrDefault()?.MellalioCardholders.Count() == 0)
            {
                data.FirstOrDefault().MellalioCardholders.Add(new MellalioCardholders() { MellalioName = _localizationSource.GetString("NoResultFound"), Cardholders = new List<CardholderGroup>() });
            }
            else if (data.FirstOrDefault()?.MellalioCardholders.FirstOrDefault()?.Cardholders.Count() == 0)
            {
                data.FirstOrDefault().MellalioCardholders.FirstOrDefault().Cardholders.Add(new CardholderGroup { CardholderName = _localizationSource.GetString("NoResultFound") });
            }
        }

        public async Task<List<CardholdersInUag>> GetCardholdersInUagRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();

            // Query the UnifiedAccessGroups and CardholderNames
            var queryData = await db.UnifiedAccessGroups
                .Join(db.CardHolders,
                      uag => uag.Id,
                      cardholder => cardholder.UAGId, // Assuming UnifiedAccessGroupId links them
                      (uag, cardholder) => new { uag, cardholder })
                .Where(h => h.uag.IsDeleted == false && h.cardholder.IsDeleted == false && h.cardholder.UAGLinked == true)
                .OrderBy(h => h.uag.Name)
                .ThenBy(h => h.cardholder.LastName)
                .ThenBy(h => h.cardholder.Id) /* Added so that the list remains consistent on each run, so when sending e-mail it can be compared bt hash*/
                .Select(h => new UagAndCardholder
                {
                    UagName = h.uag.Name,
                    CardholderName = string.Format("{0}, {1}", h.cardholder.LastName, h.cardholder.FirstName)
                })
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            // Transform the query into the expected shape for Excel
            // Group the query by UnifiedAccessGroupName and map to the desired output format
            var transformedData = queryData
                .GroupBy(item => item.UagName)
                .Select(group => new
                {
                    UnifiedAccessGroupName = group.Key,
                    CardholderNames = group.Select(item => item.CardholderName).ToList()
                }).ToList();

            var result = new List<CardholdersInUag>();

            // Add the transformed data to the result
            foreach (var item in transformedData)
            {
                List<ReportCardholderName> cardholderNames = new List<ReportCardholderName>();
                foreach (var ch in item.CardholderNames)
                {
                    cardholderNames.Add(new ReportCardholderName() { CardholderName = ch });
                }
                result.Add(new CardholdersInUag { UagName = item.UnifiedAccessGroupName, CardholderNames = cardholderNames });
            }

            #region No result found
            if (result.Count() == 0)
            {
                result.Add(new CardholdersInUag() { UagName = _localizationSource.GetString("NoResultFound"), CardholderNames = new List<ReportCardholderName>() });
            }
            #endregion

            return result;
        }

        public async Task<List<InactiveCardholder>> GetInactiveCardholderRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // The cutoff is now in UTC minus this span. Activity stamped after the cutoff shows as
            // 0 days inactive; older activity counts whole days up to the cutoff.
            var warningThreshold = TcUtility.GetTimeSpanForTomorrow();
            var compareDate = DateTime.UtcNow - warningThreshold;

            // Query the CardholderActivities and cardholder
            var queryData = await db.CardholderActivities
                .Join(db.CardHolders,
                      ca => ca.CardholderId,
                      cardholder => cardholder.Id, // Assuming CardholderId links them
                      (ca, cardholder) => new { ca, cardholder })
                    .Where(h => h.cardholder.IsDeleted == false && (h.ca.WarningRaised != null || h.ca.Expired) && h.cardholder.InactivityExempted != true)
                    .OrderBy(h => h.ca.TimeStamped)
                    .ThenBy(h => h.cardholder.LastName)
                    .ThenBy(h => h.cardholder.Id) /* Added so that the list remains consistent on each run, so when sending e-mail it can be compared bt hash*/
                    .Select(h => new InactiveCardholder
                    {
                        CardholderName = string.Format("{0} {1}", h.cardholder.FirstName, h.cardholder.LastName),
                        DaysInactive = h.ca.TimeStamped > compareDate ? 0 : EF.Functions.DateDiffDay(h.ca.TimeStamped, compareDate),
                        Expired = h.ca.Expired ? "True" : "Pending"
                    })
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            #region No result found
            if (queryData.Count() == 0)
            {
                queryData.Add(new InactiveCardholder() { CardholderName = _localizationSource.GetString("NoResultFound") });
            }
            #endregion

            return queryData;
        }

        public List<RegionOccupancyReportDto> TransformData(List<RegionOccupancyDto> records, quadavanDbContext db)
        {
            // Group by Region (Name, Notes, and CardholdersInRegion)
            return records
                .GroupBy(record => new { record.Name, record.Notes, record.CardholdersInRegion })
                .Select(group => new RegionOccupancyReportDto
                {
                    Name = group.Key.Name,
                    Notes = group.Key.Notes,
                    CardholdersInRegion = group.Key.CardholdersInRegion,
                    CardholderActivities = group.GroupBy(record => new { record.FirstName, record.LastName, record.DateTimeEntered })
                    .Select(detailsGroup => new CardholderActivityDetails
                    {
                        FirstName = detailsGroup.Key.FirstName,
                        LastName = detailsGroup.Key.LastName,
                        DateTimeEntered = detailsGroup.Key.DateTimeEntered
                    }).ToList() // Ensures no issue with IEnumerable serialization
                }).ToList();
        }
#endif

        public async Task<List<RegionOccupancyReportDto>> GetRegionOccupancyRecords(IList<ActionParameter> parameters)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Query the RegionOccupancy
            var queryData = await db.RegionOccupancy
                .OrderBy(h => h.Name)
                .ThenBy(h => h.LastUpdated)
                .Select(h => ObjectMapper.Map<RegionOccupancyDto>(h))
                .Take(GetOutputLimit(parameters))
                .ToListAsync();

            var result = TransformData(queryData, db);
            TransformEmptyReportData(result);

            return result;
        }

        private void TransformEmptyReportData(List<RegionOccupancyReportDto> data)
        {
            // Check if data is empty
            if (data.Count() == 0)
            {
                data.Add(new RegionOccupancyReportDto() { Name = _localizationSource.GetString("NoResultFound"), CardholderActivities = new List<CardholderActivityDetails>() });
            }
        }
    }

}
