/*
 * Kinds of parameter an action can carry, from durations and levels to report filters and card
 * data. No values are explicit, so each member's number is its position counting from 0: Duration
 * is 0 and Percentage is 1.
 */
namespace quadavan.ServiceCommon 
{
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
        ReportFormat,
        ConversionTargetType,
        OnlyAssetsRequiringService,
        MultiDevicesFilter,
        CustomNumber,
        CustomColor,
        MellalioIdFilter,
        AccessGroupTypeFilter,
        /// <summary>
        /// GroupFilter is last and gets 51. Inserting a member anywhere earlier renumbers every
        /// member after it.
        /// </summary>
        GroupFilter

    }
}
