namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// No member is 0. The values 300 to 302 match DeviceType CardholderApi, ThirdPartyApi and
    /// VideoApi in order.
    /// </summary>
    public enum ApiType
    {
        CardholderApi = 300,
        ThirdPartyApi = 301,
        VideoApi = 302,
        // Named by the callers (values chosen here).
        AlarmRx = 303,
        AlarmTx = 304,
        ApiReadOnly = 305,
        Cardholder = 306,
        LordaVo = 307,
        RemoteVideoLiveApi = 308,
        ThirdParty = 309,
        // Other spellings of the members above, named by the callers.
        Lordavo = LordaVo,
    }
}
