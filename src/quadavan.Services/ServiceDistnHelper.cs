/*
 * Spreads panel controllers across panel servers, keeping the shared state in a distributed cache.
 * The key "RegisteredPanelServers" holds a JSON list of servers with capacity, active count and
 * controller ids, and each "RegisteredController_{id}" key holds a map from path signature to
 * queue name. GetUnRegisteredControllersAsync drives the flow: it checks this queue's spare
 * capacity, reads enabled panels and their configs from the database, and either skips each
 * UltraSyncPlus panel mapped to another queue or registers it through AddRegistrationEntry.
 * AddRegistrationEntry first raises the server's count in IncrementServerActiveCount, which reads
 * the licence limit and holds a process-wide lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.EntityFrameworkCore.UmsClasses;
using quadavan.Services;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon.Messages;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using quadavan.DataService;

namespace quadavan.Services
{
    /// <summary>
    /// Service Distribution helper class for all domain services
    /// </summary>
    public class ServiceDistnHelper
    {
        /// <summary>
        /// Static and created with an initial and maximum count of 1, so it acts as an awaitable
        /// mutex shared by every caller in the process.
        /// </summary>
        internal static readonly SemaphoreSlim _serverListLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Get the queue name for the panel server
        /// </summary>
        /// <param name="id">panel server id</param>
        /// <returns></returns>
        public static string GetPanelServerQueue(int id)
        {
            // For example, id 7 gives "quadavan.PanelComms_7". IncrementServerActiveCount and
            // GetServerCapacityAvailable find servers by comparing queue names against this
            // format, so changing it stops those matches.
            return $"quadavan.PanelComms_{id}";
        }

        /// <summary>
        /// Get the queue name for event tracking
        /// </summary>
        /// <param name="id">event tracking id</param>
        /// <returns></returns>
        public static string GetEventServerQueue(int id)
        {
            // For example, id 3 gives "quadavan.EventComms_3".
            return $"quadavan.EventComms_{id}";
        }

        /// <summary>
        /// Get the UltraSync path signature for the panel server. It is always :0 since it is a parent device
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string UltraSyncPathSignature(int id)
        {
            // For example, id 12 gives "12:0". GetUnRegisteredControllersAsync passes this as the
            // path signature when it registers a panel.
            return $"{id}:0";
        }

        /// <summary>
        /// Get the number of licensed controllers and modifiers
        /// </summary>
        /// <param name="licenceInfoDto"></param>
        /// <returns></returns>
        public static int ParseControllerLicensed(LicenceInfoDto licenceInfoDto)
        {
            // Adds the first Controllers module value to the first Modifiers module value. A
            // missing module or a value that is not a number adds 0, so Controllers "50" and
            // Modifiers "10" give 60, while Controllers "x" and Modifiers "10" give 10.
            int modifiers = 0; 
            var timeZoneModule = licenceInfoDto.Modules.FirstOrDefault(x => x.ModuleType == ModuleType.Controllers);
            if (timeZoneModule != null && int.TryParse(timeZoneModule.Value, out int c))
            {
                modifiers += c;
            }
            var mm = licenceInfoDto.Modules.FirstOrDefault(x => x.ModuleType == ModuleType.Modifiers);
            if (mm != null && int.TryParse(mm.Value, out int m))
            {
                modifiers += m;
            }
            return modifiers;
        }

        /// <summary>
        /// Increment the active count of the server handling the controller
        /// </summary>
        /// <param name="distributedCache"></param>
        /// <param name="serviceRegisterPanelMsg"></param>
        /// <returns></returns>
        public static async Task<bool> IncrementServerActiveCount(IDistributedCache distributedCache, ServiceRegisterPanelMsg serviceRegisterPanelMsg)
        {
            bool success = false;
            // If no licence info is cached this stays 0, so the ActiveCount < controllerLicensed
            // test fails for any count of zero or more and nothing is registered.
            int controllerLicensed = 0;
            //get license count
            var licenceInfoDto = await ServiceDistribution.GetLicenseInfoFromCache(distributedCache);
            if (licenceInfoDto != null)
            {
                controllerLicensed = ParseControllerLicensed(licenceInfoDto);
            }
            // The licence is read before the lock is taken, and the lock covers the whole get,
            // change and set of the server list, so two callers in this process cannot overwrite
            // each other's increments.
            await _serverListLock.WaitAsync();
            try
            {
            var json = await distributedCache.GetStringAsync("RegisteredPanelServers");
            // If the server list key is absent, nothing is changed and the method returns false.
            if (json != null)
            {
                var serverList = JsonSerializer.Deserialize<List<ControllerServerInfo>>(json);
                foreach (var item in serverList)
                {
                    // Picks the first server whose queue matches and whose count is below both the
                    // licence limit and its own capacity. The limit is checked per server, so with
                    // 60 licensed, capacity 50 and active 50, the capacity test fails.
                    if (serviceRegisterPanelMsg.QueueName == ServiceDistnHelper.GetPanelServerQueue(item.ServerId)
                        && item.ActiveCount < controllerLicensed
                        && item.ActiveCount < item.Capacity)
                    {
                        item.ActiveCount += 1;
                        (int id, int intPath) = TcUtility.ExtractIdAndPath(serviceRegisterPanelMsg.PathSignature);
                        // Only path 0, the parent device, adds its id to Controllers, but every
                        // successful match still adds one to ActiveCount.
                        if (intPath == 0)
                        {
                            item.Controllers.Add(id);
                        }
                        success = true;
                        // Stops at the first match, so each call raises at most one server's count
                        // by one.
                        break;
                    }
                }
                // This read-modify-write of the shared list is serialised by a lock within this
                // process.
                if (success)
                    await distributedCache.SetStringAsync("RegisteredPanelServers", JsonSerializer.Serialize(serverList));
            }
            }
            finally
            {
                // Releasing in finally means that a failed cache call or deserialisation does not
                // leave the semaphore held, which would otherwise block all later callers.
                _serverListLock.Release();
            }
            return success;
        }

        /// <summary>
        /// Associating Panel device with the panel server
        /// </summary>
        /// <param name="distributedCache"></param>
        /// <param name="serviceRegisterPanelMsg"></param>
        /// <returns></returns>
        public static async Task AddRegistrationEntry(IDistributedCache distributedCache, ServiceRegisterPanelMsg serviceRegisterPanelMsg)
        {
            (int id, int intPath) = TcUtility.ExtractIdAndPath(serviceRegisterPanelMsg.PathSignature);
            // The per-device map is written only after the server count has been raised. Its key
            // uses only the id part of the signature, so several signatures for the same device
            // share one dictionary.
            if (await IncrementServerActiveCount(distributedCache, serviceRegisterPanelMsg))
            {
                var json = await distributedCache.GetStringAsync($"RegisteredController_{id}");
                Dictionary<string, string> mappedServers = json != null ?
                    JsonSerializer.Deserialize<Dictionary<string, string>>(json) : new Dictionary<string, string>();
                // The indexer replaces any existing entry for the same signature instead of
                // throwing.
                mappedServers[serviceRegisterPanelMsg.PathSignature] = serviceRegisterPanelMsg.QueueName;
                await distributedCache.SetStringAsync($"RegisteredController_{id}", JsonSerializer.Serialize(mappedServers));
            }
        }

        /// <summary>
        /// Get the system device
        /// </summary>
        /// <returns></returns>
        public static async Task<Device> GetSystemInfo()
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Returns null when there is no system device. Because the query is awaited inside the
            // using scope, the context stays alive until the query has finished.
            return await db.Devices.FirstOrDefaultAsync(x => (int)x.Type == (int)DeviceType.Systems);
        }

        /// <summary>
        /// See if there is spare server capacity to host the device
        /// </summary>
        /// <param name="distributedCache"></param>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public static async Task<int> GetServerCapacityAvailable(IDistributedCache distributedCache, string queueName)
        {
            //Check if server has capacity
            var json = await distributedCache.GetStringAsync("RegisteredPanelServers");
            if (json != null)
            {
                var servers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(json);
                foreach (var item in servers)
                {
                    if(queueName == ServiceDistnHelper.GetPanelServerQueue(item.ServerId))
                    {
                        // Capacity 50 with 48 active gives 2. The result is zero or negative once
                        // the active count reaches capacity.
                        return item.Capacity - item.ActiveCount;
                    }
                }
            }
            // When the list is missing or no server matches the queue, a fixed 1000 is reported as
            // spare capacity.
            return 1000;
        }

        /// <summary>
        /// Get a list of panels that need to be loaded into cache
        /// </summary>
        /// <param name="distributedCache"></param>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public static async Task<IList<PanelData>> GetUnRegisteredControllersAsync(IDistributedCache distributedCache, string queueName)
        {
            var panelDataList = new List<PanelData>();
            //Check if server has capacity
            var capacity = await ServiceDistnHelper.GetServerCapacityAvailable(distributedCache, queueName);

            // With no spare capacity, the database is not opened and an empty list is returned.
            if (capacity > 0)
            {
                using var db = quadavanServiceDbContext.CreateDbContext();
                // The inner join leaves out devices with no config rows. Only enabled panels
                // joined to a config with no SubType are kept, and the query does not run until it
                // is enumerated.
                var devicesWithConfig = db.Devices
                    .Join(db.DeviceConfigs,
                    p => p.Id,
                    config => config.DeviceId,
                    (p, config) => new { p, config })
                    .Where(h => h.p.Type == DeviceType.Panel && h.config.SubType == null && h.p.Enabled == true)
                    .Select(p => new
                    {
                        p.p.Id,
                        p.p.Name,
                        p.p.TenantId,
                        p.p.Identity,
                        p.p.DeviceUid,
                        p.p.Enabled,
                        p.p.DeviceConfigs
                    });
                // Any() runs its own query, and ToArray() below runs the query again to load the
                // rows.
                if (devicesWithConfig.Any())
                {
                    var devices = devicesWithConfig.ToArray();
                    for (int i = 0; i < devices.Length; i++)
                    {
                        var device = devices[i];
                        EnrollmentConfig configData = null;
                        // Uses the first config on the device with no SubType. A missing or empty
                        // ConfigData skips the device.
                        var simpleConfig = device.DeviceConfigs.FirstOrDefault(x => !x.SubType.HasValue);
                        if (simpleConfig != null && !string.IsNullOrEmpty(simpleConfig.ConfigData))
                        {
                            configData = JsonSerializer.Deserialize<EnrollmentConfig>(simpleConfig.ConfigData);
                            // Only UltraSyncPlus panels are returned; other comms types are passed
                            // over without being registered.
                            if (configData.CommsType == ControllerCommsType.UltraSyncPlus)
                            {
                                //check if it has already been pre registered
                                var jsonPreReg = await distributedCache.GetStringAsync($"RegisteredController_{device.Id}");
                                if (jsonPreReg != null)
                                {
                                    var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonPreReg);
                                    // A device already mapped only to other queues belongs to
                                    // another server and is skipped. If the stored map
                                    // deserialises to null, the device is still included.
                                    if (settings != null && !settings.Any(x => x.Value == queueName)) continue;
                                }
                                else
                                {
                                    // The panel goes on to the returned list whether or not
                                    // AddRegistrationEntry could raise a server's count and record
                                    // the mapping.
                                    await AddRegistrationEntry(distributedCache, new ServiceRegisterPanelMsg()
                                    {
                                        PathSignature = UltraSyncPathSignature(device.Id),
                                        QueueName = queueName
                                    });
                                }
                                var panelData = new PanelData();
                                panelData.Id = device.Id;
                                panelData.SerialNo = device.Identity;
                                panelData.DeviceUid = device.DeviceUid;
                                panelData.DeviceName = device.Name;
                                panelData.TenantId = device.TenantId;
                                panelData.CommsType = configData.CommsType;
                                panelData.NetworkPort = configData.NetworkPort;
                                panelData.WebAuthServer = configData.WebAuthServer;
                                panelData.Enabled = device.Enabled;
                                //Decrypt passkey
                                PanelDataHandler.DecryptControllerSecrets(configData, panelData);
                                panelDataList.Add(panelData);
                                // Spare capacity caps the list. With capacity 2, the loop stops
                                // after the second panel is added, and later devices are not
                                // examined.
                                if (panelDataList.Count >= capacity)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Empty when there is no capacity or no panel qualifies.
            return panelDataList;
        }
    }
}
