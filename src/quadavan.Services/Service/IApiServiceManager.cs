/*
 * Declares API key management. Keys are registered or removed by user id with an ErrorCode result,
 * and a second DeregisterApiKey removes a key by its string. Registration is queried per ApiType,
 * and UpdateLicense takes no arguments.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Abp.Dependency;
using quadavan.ServiceCore.Shared;

namespace quadavan.Service
{
    public interface IApiServiceManager 
    {
        Task<ErrorCode> RegisterApiKey(long userId, string apiKey);
        Task<ErrorCode> DeregisterApiKey(long userId);
        Task<bool> IsApiUserRegistered(long userId, ApiType apiType);
        Task DeregisterApiKey(string apiKey);
        Task UpdateLicense();
    }
}
