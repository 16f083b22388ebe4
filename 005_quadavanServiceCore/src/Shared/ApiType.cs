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
    }
}
