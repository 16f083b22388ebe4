/*
 * API kinds with explicit codes 300 and 301, not 0 and 1.
 */
namespace quadavan.ServiceCommon
{
    public enum ApiType
    {
        CardholderApi = 300,
        ThirdPartyApi = 301,
    }
}
