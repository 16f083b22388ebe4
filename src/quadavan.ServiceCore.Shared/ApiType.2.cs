/*
 * API kinds pinned to 300 for the cardholder API and 301 for third-party.
 */
namespace quadavan.ServiceCore.Shared;

public enum ApiType
{
    CardholderApi = 300,
    ThirdPartyApi = 301
}
