/*
 * Kinds of parameter a command can carry; each ActionParameter in a CommandAction is tagged with
 * one. Values come from position, starting with Duration at 0, so a member added anywhere but the
 * end renumbers every later member.
 */
namespace quadavan.ServiceCore.Shared;

public enum ActionParameterType
{
    Duration,
    Percentage,
    Level,
    TenantId,
    FirmwarePath,
    LicenseKey,
    CardFormat,
    SideCode,
    CardNumber,
    ForcedOverwrite,
    Option,
    StartTime,
    EndTime,
    TextFilter,
    RegionFilter,
    SiteFilter,
    DepartmentFilter,
    OperatorIdFilter,
    CardholderFilter,
    EventType1Filter,
    EventType2Filter,
    DeviceTypeFilter,
    DeviceTimeFilter,
    StartUser,
    EndUser,
    ReportGeneratorName,
    ReportGeneratorId,
    CardholderIdFilter,
    ControllerIdFilter,
    PreviousRecordId,
    OperatorRegionIds,
    OutputLimit,
    AssetTypeFilter,
    LastServiced,
    NextServiceDue,
    ManufacturerFilter,
    ModelPartNumberFilter,
    DescriptionFilter,
    InstalledByFilter,
    Timezone,
    ReportTemplateId,
    SendToRegionFilter,
    EmailToOperatorIdFilter,

    /// <summary>
    /// Excel | PDF | XML into int value:
    /// 0=HTML
    /// 1=PDF
    /// 2=MHTML
    /// 3=Excel
    /// 4=Text
    /// 5=Image
    /// 6=Xml
    /// </summary>
    ReportFormat,
    /// <summary>
    /// Its two choices have the same names as the first two ConvertDeviceType members, whose values
    /// are 0 and 1.
    /// </summary>
    ConversionTargetType, // TS1066 | TS1066withDWI

    /// <summary>
    /// def=True
    /// </summary>
    OnlyAssetsRequiringService, //Yes | No
    MultiDevicesFilter,
    CustomNumber,
    CustomColor,
    MellalioIdFilter,
    AccessGroupTypeFilter,
    GroupFilter
}
