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

    }
}
