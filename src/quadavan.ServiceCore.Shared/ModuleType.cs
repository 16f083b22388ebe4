namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// No member is 0, so default(ModuleType) has no name.
    /// </summary>
    public enum ModuleType
    {
        ModController = 1,
        ModOperator = 2,
        ModAlarmManagement = 3,
        ModExternalApiCardholder = 4,
        ModExternalApiThirdParty = 5,
        ModNetworkAccessController = 6,
        ModIntegrationCamera = 7,
        ModIntegrationsSupport = 8,
        ModExternalApiVideo = 9,
        Doors = 10, Cards = 11, Operators = 12,
        // Named by the callers (values chosen here).
        AIVisionAIProduct = 13,
        APIV3 = 14,
        AdvancedFinance = 15,
        AlarmMonitoring = 16,
        ApiAlarmRx = 17,
        ApiAlarmTx = 18,
        Camera = 19,
        CardholderApi = 20,
        Controllers = 21,
        ExternalApi = 22,
        LicensedIntegration = 23,
        Lift = 24,
        Modifiers = 25,
        RestApis = 26,
        ScheduledReports = 27,
        ScittGcf = 28,
        ThirdPartyCustomApi = 29,
        UiTheme = 30,
        VideoAuditTrail = 31,
        WmsPlus = 32,
        // Named by the callers (values chosen here).
        VmsIntegration = 33,
        Alarms = 34,
        // Other spellings of the members above, named by the callers.
        Controller = ModController,
        Operator = ModOperator,
        WMSPlus = WmsPlus,

    }
}
