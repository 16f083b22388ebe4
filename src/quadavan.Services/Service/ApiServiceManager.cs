/*
 * Keeps an in-memory table of which external API user holds which API key and API type, and limits
 * how many users may hold each type to the module counts in the cached license. RegisterApiKey
 * checks the user and drops any earlier entry. It then finds the device whose Identity equals the
 * key to learn the type, and adds the entry only if the license still has room. UpdateLicense
 * re-reads the license and trims each type's entries down to the new count. The two
 * DeregisterApiKey overloads remove an entry by user id or by key.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Abp.Domain.Repositories;
using Microsoft.Extensions.Caching.Distributed;
using quadavan.Authorization.Users;
using quadavan.DeviceDtos;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using quadavan.Services;

namespace quadavan.Service
{
    public class ApiServiceManager : IApiServiceManager, Abp.Dependency.ISingletonDependency
    {
        private readonly UserManager _userManager;
        /// <summary>
        /// Maps a user id to its registered key and type, one entry per user. It lives only in this
        /// singleton's memory, so every caller shares it and it starts empty on each start.
        /// </summary>
        private ConcurrentDictionary<long, Tuple<string, ApiType>> _registeredAPIs = new ConcurrentDictionary<long, Tuple<string, ApiType>>();
        private readonly IRepository<Device> _deviceRepository;
        private readonly IDistributedCache _distributedCache;

        public ApiServiceManager(UserManager userManager, IRepository<Device> deviceRepository, IDistributedCache distributedCache)
        {
            _userManager = userManager;
            _deviceRepository = deviceRepository;
            _distributedCache = distributedCache;
        }

        public Task<bool> IsApiUserRegistered(long userId, ApiType apiType)
        {
            // When nothing matches, FirstOrDefault returns a default pair with key 0, so the check
            // below compares that key with userId rather than testing for null.
            var existingUser = _registeredAPIs.FirstOrDefault(x => x.Key == userId && x.Value.Item2 == apiType);
            if (existingUser.Key == userId)
            {
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        public async Task<ErrorCode> RegisterApiKey(long userId, string apiKey)
        {
            if (!(await _userManager.IsExternalApi(userId)))
            {
                return ErrorCode.InvalidApiUser;
            }
            // The user's earlier entry is removed first so it does not count against the license
            // check below. If a later step fails, the user is left with no registration.
            await DeregisterApiKey(userId);
            // Get the configured ApiType
            var device = await _deviceRepository.FirstOrDefaultAsync(x => x.Identity == apiKey);
            if (device != null)
            {
                // The device's Type is cast to ApiType, so it decides both the license module
                // checked and the type stored with the key.
                if (await CheckAllowedApiLicense((ApiType)device.Type))
                {
                    _registeredAPIs[userId] = Tuple.Create(apiKey, (ApiType)device.Type);
                    return ErrorCode.Success;
                }
                return ErrorCode.ApiLicenseNotAvailable;
            }
            return ErrorCode.ApiNotEnabled;
        }

        private async Task<bool> CheckAllowedApiLicense(ApiType type)
        {
            var licenceInfo = await ServiceDistribution.GetLicenseInfoFromCache(_distributedCache);

            // Only AlarmRx maps to ApiAlarmRx; any other type is checked against ApiAlarmTx.
            var moduleType = (type == ApiType.AlarmRx) ? ModuleType.ApiAlarmRx : ModuleType.ApiAlarmTx;

            if (licenceInfo?.Modules != null)
            {
                var licModule = licenceInfo.Modules.FirstOrDefault(x => x.ModuleType == moduleType);
                if (licModule != null)
                {
                    if (int.TryParse(licModule.Value, out int value))
                    {
                        // Room remains only while the count is below the licensed value. With a
                        // value of 2 and one AlarmRx user registered, 1 < 2 allows one more.
                        var runningApis = _registeredAPIs.Count(x => x.Value.Item2 == type);
                        return (runningApis < value);
                    }
                }
            }
            // A missing license, module list or module, or a module value that is not a number,
            // refuses the registration.
            return false;
        }

        public async Task<ErrorCode> DeregisterApiKey(long userId)
        {
            if (await _userManager.IsExternalApi(userId))
            {
                Tuple<string, ApiType> removed;
                _registeredAPIs.TryRemove(userId, out removed);
                // Returns Success only when the user had an entry, and InvalidApiKey when there
                // was none to remove.
                return removed != null ? ErrorCode.Success : ErrorCode.InvalidApiKey;
            }
            return ErrorCode.InvalidApiUser;
        }

        public Task DeregisterApiKey(string apiKey)
        {
            // Takes the first entry holding this key. The default pair has a null Value, so an
            // unknown key removes nothing.
            var registeredUser = _registeredAPIs.FirstOrDefault(x => x.Value.Item1 == apiKey);
            if (registeredUser.Value != null)
            {
                _registeredAPIs.TryRemove(registeredUser.Key, out _);
            }
            return Task.CompletedTask;
        }

        private void CheckAndUpdateRegisteredApis(ApiType apiType, int allowed)
        {
            int runningApis = _registeredAPIs.Count(x => x.Value.Item2 == apiType);
            if (runningApis > allowed)
            {
                var extraRunningApis = runningApis - allowed;

                // Which entries go depends on the dictionary's enumeration order, not on when they
                // were registered. ToList takes the ids before any removal. For example, 5 running
                // with 2 allowed removes 3.
                foreach (var userId in _registeredAPIs.Where(x => x.Value.Item2 == apiType).Select(x => x.Key).Take(extraRunningApis).ToList())
                {
                    _registeredAPIs.TryRemove(userId, out _);
                }
            }
        }

        /// <summary>
        /// Each type is trimmed only if its module exists and parses as a number; otherwise its
        /// entries stay as they are.
        /// </summary>
        public async Task UpdateLicense()
        {
            // Check allowed Apis and remove extra running Apis
            var licenceInfo = await ServiceDistribution.GetLicenseInfoFromCache(_distributedCache);

            if (licenceInfo?.Modules != null)
            {
                var licModule = licenceInfo.Modules.FirstOrDefault(x => x.ModuleType == ModuleType.ApiAlarmRx);
                if (licModule != null)
                {
                    if (int.TryParse(licModule.Value, out int value))
                    {
                        CheckAndUpdateRegisteredApis(ApiType.AlarmRx, value);
                    }
                }

                licModule = licenceInfo.Modules.FirstOrDefault(x => x.ModuleType == ModuleType.ApiAlarmTx);
                if (licModule != null)
                {
                    if (int.TryParse(licModule.Value, out int value))
                    {
                        CheckAndUpdateRegisteredApis(ApiType.AlarmTx, value);
                    }
                }
            }
        }
    }
}
