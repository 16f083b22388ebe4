/*
 * Declares the contracts and data shapes for report generation. A factory builds an IReportHandler
 * for a ReportType and hands it the logger, localization source, temp-file cache, report service
 * and emailer. The handler's Run fetches typed record lists from IReportService, using the same
 * ActionParameter list it was given, and renders them. The classes below are those record shapes:
 * nested groupings of controller, device or MELLALIO, then cardholder, plus flat access rows whose
 * subclasses add device or config fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Domain.Services;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services;

public interface IReportFactory
{
    /// <summary>
    /// Returns a handler for the given report type, built from the listed dependencies; the factory
    /// in this program returns null when no handler is registered for the type.
    /// </summary>
    IReportHandler CreateReportHandler(ReportType reportType, ILogger logger, ILocalizationSource localizationSource,
                                       ITempFileCacheManager tempFileCacheManager,
                                       IReportService reportService, ILordavoUserEmailer userEmailer);
}

public interface IReportService
{
    Task<List<MELLALIOSummary>> GetMellalioRecords(IList<ActionParameter> parameters);
    Task<List<UAGSummary>> GetUagRecords(IList<ActionParameter> parameters);
    Task<List<CredentialForViewDto>> GetAssignedCredentialRecords(IList<ActionParameter> parameters);
    Task<List<CardholdersInUag>> GetCardholdersInUagRecords(IList<ActionParameter> parameters);
    Task<List<CardholderAccess>> GetCardholderAccessRecords(IList<ActionParameter> parameters);
    Task<List<CardholderDeviceAccess>> GetCardholderDeviceAccessRecords(IList<ActionParameter> parameters);
    Task<List<CardholdersInMellalio>> GetCardholderInMellalioRecords(IList<ActionParameter> parameters);
    Task<List<AssetReportDto>> GetAssetRecords(IList<ActionParameter> parameters);
    Task<List<InactiveCardholder>> GetInactiveCardholderRecords(IList<ActionParameter> parameters);
    Task<List<RegionOccupancyReportDto>> GetRegionOccupancyRecords(IList<ActionParameter> parameters);
    /// <summary>
    /// Reads a row limit from the same parameter list that the Get...Records methods take.
    /// </summary>
    int GetOutputLimit(IList<ActionParameter> parameters);
    Task RunAsync();
}

public interface IReportHandler
{
    /// <summary>
    /// Runs one report; extraInfo is passed through unchanged to the shared base run in the
    /// workers.
    /// </summary>
    Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo);
}

/// <summary>
/// Two-level nesting: one entry per controller, then one per device, then the cardholder groups
/// allowed on that device.
/// </summary>
public class CardholderDeviceAccess
{
    public string ControllerName { get; set; }
    public List<DeviceCardholders> DeviceCardholders { get; set; }
}

public class DeviceCardholders
{
    public string DeviceName { get; set; }
    public List<CardholderGroup> Cardholders { get; set; }
}

/// <summary>
/// One cardholder within one UAG, with a details row for each controller and MELLALIO pairing.
/// </summary>
public class CardholderAccess
{
    public string CardholderName { get; set; }
    public string UagName { get; set; }
    
    public List<CardholderDetails> CardholderDetails { get; set; }
}

public class CardholderDetails
{
    public string ControllerName { get; set; }
    public string MellalioName { get; set; }
    
    /// <summary>
    /// Held as a single string rather than a number, so a details row can carry several user
    /// numbers as text.
    /// </summary>
    public string UserNumbers { get; set; }
}

/// <summary>
/// Leaf row shared by the device and MELLALIO groupings; it names the cardholder, the MELLALIO and
/// the timezone.
/// </summary>
public class CardholderGroup
{
    public string CardholderName { get; set; }
    public string MellalioName { get; set; }

    public string TimezoneName { get; set; }
}

/// <summary>
/// Nested shape grouping cardholders by controller and then by MELLALIO.
/// </summary>
public class CardholdersInMellalio
{
    public string ControllerName { get; set; }
    public List<MellalioCardholders> MellalioCardholders { get; set; }
}

public class MellalioCardholders
{
    public string MellalioName { get; set; }
    public List<CardholderGroup> Cardholders { get; set; }
}

public class UagAndCardholder
{
    public string UagName {get; set;}

    public string CardholderName {get; set;}
}

public class CardholdersInUag
{
    public string UagName { get; set; }
    public List<ReportCardholderName> CardholderNames { get; set; }
}

public class ReportCardholderName
{
    public string CardholderName { get; set; }
}

/// <summary>
/// Extends the flat access row with the device number, the device type and a timezone kept as an
/// int.
/// </summary>
public class CardholderDeviceAccessRecord : CardholderAccessRecord
{
    public int DeviceNumber { get; set; }
    public DeviceType DevType { get; set; }
    public int Timezone { get; set; }
}

/// <summary>
/// Same flat access row, carrying raw configuration text instead of device fields.
/// </summary>
public class CardholderDeviceAccessConfigData : CardholderAccessRecord
{
    public string ConfigData { get; set; }
}

/// <summary>
/// Flat join row linking a UAG, controller, MELLALIO mapping, cardholder and user number; the two
/// subclasses above build on it.
/// </summary>
public class CardholderAccessRecord
{
    public string UagName {get; set;}
    public int ControllerId {get; set;}
    public string MellalioName {get; set;}
    public int UserNumber {get; set;}
    public int CardholderId {get; set;}
    public int MellalioMapId {get; set;}
    public MELLALIOMapType MELLALIOMapType {get; set;}
}

public class InactiveCardholder
{
    public string CardholderName {get; set;}
    public int DaysInactive {get; set;}
    /// <summary>
    /// Kept as text, not a flag, so the report prints whatever value the service supplies.
    /// </summary>
    public string Expired {get; set;}
}
