namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Values run 0 to 54 with no gaps. Add new members at the end with the next number, since
    /// changing an existing number changes what any integer form already held elsewhere maps to.
    /// </summary>
    public enum ActionParameterType
    {
        Duration = 0,
        Percentage = 1,
        Level = 2,
        TenantId = 3,
        FirmwarePath = 4,
        LicenseKey = 5,
        CardFormat = 6,
        SideCode = 7,
        CardNumber = 8,
        ForcedOverwrite = 9,
        Option = 10,
        StartTime = 11,
        EndTime = 12,
        TextFilter = 13,
        RegionFilter = 14,
        SiteFilter = 15,
        DepartmentFilter = 16,
        OperatorIdFilter = 17,
        CardholderFilter = 18,
        EventType1Filter = 19,
        EventType2Filter = 20,
        DeviceTypeFilter = 21,
        DeviceTimeFilter = 22,
        StartUser = 23,
        EndUser = 24,
        ReportGeneratorName = 25,
        ReportGeneratorId = 26,
        CardholderIdFilter = 27,
        ControllerIdFilter = 28,
        PreviousRecordId = 29,
        OperatorRegionIds = 30,
        OutputLimit = 31,
        AssetTypeFilter = 32,
        LastServiced = 33,
        NextServiceDue = 34,
        ManufacturerFilter = 35,
        ModelPartNumberFilter = 36,
        DescriptionFilter = 37,
        InstalledByFilter = 38,
        /// <summary>
        /// Shares its name with DeviceType.Timezone (102) but has a different number, so a cast
        /// between the two enums does not keep the meaning.
        /// </summary>
        Timezone = 39,
        ReportTemplateId = 40,
        SendToRegionFilter = 41,
        EmailToOperatorIdFilter = 42,
        ReportFormat = 43,
        ConversionTargetType = 44,
        OnlyAssetsRequiringService = 45,
        MultiDevicesFilter = 46,
        CustomNumber = 47,
        CustomColor = 48,
        MellalioIdFilter = 49,
        AccessGroupTypeFilter = 50,
        GroupFilter = 51,
        EmailAddressList = 52,
        AccessDeviceTypeFilter = 53,
        ShowOnlyAssignedDevices = 54,

        /// <summary>
        /// The last device uid of a run of devices (TcUtility.CreateUpdateStatusGroupAction).
        /// </summary>
        DEVICE_UID = 55,
    }
}
