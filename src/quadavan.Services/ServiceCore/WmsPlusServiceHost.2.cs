/*
 * Starts the service subsystems in order and then keeps this process registered as both an event
 * server and a comms server with the service distribution layer. RunAsync starts a one-shot timer,
 * and each firing runs OnTimer, which passes the current registration to a static handler, stores
 * the registration it returns and reschedules the timer 10 seconds later, so rounds never overlap.
 * Each handler registers when it holds no registration, then checks the registered-server list in
 * the distributed cache. When its queue is listed it stamps the current ticks under its queue
 * name; otherwise it registers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using quadavan.Services;
using quadavan.Firmware;
using Abp.Runtime.Security;
using Abp;
using quadavan.ServiceDistribution;
using Microsoft.Extensions.Caching.Distributed;
using System.Text.Json;
using quadavan;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using Abp.Dependency;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Registered through Abp's ISingletonDependency as one shared instance, so the registration
    /// fields carry over from one timer round to the next.
    /// </summary>
    public class WmsPlusServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsPlusServiceHost> _logger;
        private readonly IPanelCommsService _panelService;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IEventService _eventService;
        private readonly IAutoActionService _autoActionService;
        private readonly IAlarmService _alarmService;
        private readonly IServiceResourceManager _serviceResourceManager;
        private readonly IDistributedCache _distributedCache;
        private readonly ServiceSettings _serviceSettings;
        /// <summary>
        /// One-shot timer, created in RunAsync and rescheduled from OnTimer after each round.
        /// </summary>
        private System.Threading.Timer _keepAliveTimer;
        /// <summary>
        /// Null until registration succeeds; a null value makes the next round register again.
        /// </summary>
        private ServiceRegisterResponseMsg _eventServerReg = null;
        private ServiceRegisterResponseMsg _commServerReg = null;

        public WmsPlusServiceHost(ILogger<WmsPlusServiceHost> logger, IPanelCommsService panelService,
            IServiceDistribution serviceDistribution, IWmsPlusDataService _wmsPlusDataService,
            IS3FirmwareService _s3FirmwareService, IEventService eventService,
            IAutoActionService autoActionService, IAlarmService alarmService,
            IServiceResourceManager serviceResourceManager, IDistributedCache distributedCache)
        {
            _logger = logger;
            this._panelService = panelService;
            this._serviceDistribution = serviceDistribution;
            _eventService = eventService;
            _autoActionService = autoActionService;
            _alarmService = alarmService;
            _serviceResourceManager = serviceResourceManager;
            _distributedCache = distributedCache;
            // Missing settings fall back to a default ServiceSettings, so the logging flags read
            // later always come from an object.
            _serviceSettings = _serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        }

        public async Task RunAsync()
        {
            // Each subsystem is awaited before the next one starts, and the keep-alive timer
            // begins only after all of them have started.
            await _serviceDistribution.StartAsync(true);
            await _alarmService.RunAsync();
            await _autoActionService.RunAsync();
            await _eventService.RunAsync();
            await _panelService.RunAsync();
            // A period of 0 makes the timer fire once after 500 ms; later firings come only from
            // Change calls.
            _keepAliveTimer = new System.Threading.Timer(OnTimerActivated, null, 500, 0);
        }

        /// <summary>
        /// True only when serverReg is set and its QueueName equals the panel queue computed from
        /// some ServerId in the cached RegisteredPanelServers JSON list; a missing cache entry
        /// gives false.
        /// </summary>
        public static async Task<bool> IsCommServerRegistered<T>(ServiceRegisterResponseMsg serverReg, IDistributedCache distributedCache, ILogger<T> logger, ServiceSettings serviceSettings)
        {
            if (serverReg != null)
            {
                if (serviceSettings.LogServerRegistration)
                    logger.LogInformation($"Processing IsServerRegistered {serverReg.ServerId}");

                string cachedValue = await distributedCache.GetStringAsync("RegisteredPanelServers",
                   token: default);
                if (cachedValue != null)
                {
                    List<ControllerServerInfo> currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(cachedValue);
                    if (serviceSettings.LogServerRegistration)
                        logger.LogInformation($"Processing IsServerRegistered, currentServers {cachedValue}");

                    return currentServers.Any(x => ServiceDistnHelper.GetPanelServerQueue(x.ServerId) == serverReg.QueueName);
                }
            }
            return false;
        }

        /// <summary>
        /// Same check against the RegisteredEventServers list, with queue names from
        /// GetEventServerQueue.
        /// </summary>
        public static async Task<bool> IsEventServerRegistered<T>(ServiceRegisterResponseMsg serverReg, IDistributedCache distributedCache, ILogger<T> logger, ServiceSettings serviceSettings)
        {
            if (serverReg != null)
            {
                if (serviceSettings.LogServerRegistration)
                    logger.LogInformation($"Processing IsServerRegistered {serverReg.ServerId}");

                string cachedValue = await distributedCache.GetStringAsync("RegisteredEventServers",
                   token: default);
                if (cachedValue != null)
                {
                    List<ControllerServerInfo> currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(cachedValue);
                    if (serviceSettings.LogServerRegistration)
                        logger.LogInformation($"Processing IsServerRegistered, currentServers {cachedValue}");

                    return currentServers.Any(x => ServiceDistnHelper.GetEventServerQueue(x.ServerId) == serverReg.QueueName);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs one keep-alive round for the event server and returns the registration the caller
        /// should keep.
        /// </summary>
        public static async Task<ServiceRegisterResponseMsg> OnEventTimerActivated<T>(ServiceRegisterResponseMsg serverReg, IDistributedCache distributedCache, ILogger<T> logger, System.Threading.Timer keepAliveTimer, ServiceSettings serviceSettings)
        {
            try
            {
                if (serverReg == null)
                {
                    // With no registration the process registers first, and a non-empty response
                    // is parsed and its queue name stamped at once.
                    string response = await ServiceDistributionClient.RegisterEventServiceAsync();
                    if (!string.IsNullOrEmpty(response))
                    {
                        serverReg = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        if (serverReg != null)
                        {
                            // DateTime.Now ticks are 100 ns units, so the logged ticks / 10000 is
                            // in milliseconds, while the cache stores the full tick count as text.
                            long ticks = DateTime.Now.Ticks;
                            if (serviceSettings.LogKeepAliveMessages)
                                logger.LogInformation("Update event server {server} ticks {ticks}ms", serverReg.QueueName, ticks / 10000);
                            // The entry expires after 50000 seconds, about 13.9 hours, without
                            // access; each round's write renews it.
                            await distributedCache.SetStringAsync(serverReg.QueueName, $"{ticks}", new DistributedCacheEntryOptions() { SlidingExpiration = TimeSpan.FromSeconds(50000) });
                        }
                    }
                }
                // Also runs right after a first registration, so a new registration is checked and
                // stamped twice in the same round.
                if (serverReg != null)
                {
                    if (serviceSettings.LogKeepAliveMessages)
                        logger.LogInformation("Current event server " + serverReg.QueueName + ", keep alive message...");

                    if (await WmsPlusServiceHost.IsEventServerRegistered(serverReg, distributedCache, logger, serviceSettings))
                    {
                        long ticks = DateTime.Now.Ticks;
                        if (serviceSettings.LogKeepAliveMessages)
                            logger.LogInformation("Update event server {server} ticks {ticks}ms", serverReg.QueueName, ticks / 10000);
                        await distributedCache.SetStringAsync(serverReg.QueueName, $"{ticks}", new DistributedCacheEntryOptions() { SlidingExpiration = TimeSpan.FromSeconds(50000) });
                    }
                    else
                    {
                        // A dropped registration is replaced by a fresh one that is not stamped
                        // yet; the stamp follows in the next round if its queue is then listed. An
                        // empty response keeps the old registration.
                        logger.LogWarning("Current event server " + serverReg.QueueName + " no longer registered. Restarting...");
                        string response = await ServiceDistributionClient.RegisterEventServiceAsync();
                        if (!string.IsNullOrEmpty(response))
                        {
                            serverReg = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, and serverReg keeps whatever was assigned
                // before the failure, so the next round resumes from there.
                logger.LogWarning("Event service OnTimerActivated failed " + ex.Message);
            }
            finally
            {
                // Rescheduled whether or not the round failed; OnTimer passes null here and
                // reschedules the host timer itself.
                if (keepAliveTimer != null)
                    keepAliveTimer.Change(10000, 0);
            }
            return serverReg;
        }

        /// <summary>
        /// Same round as OnEventTimerActivated, but for the comms server: it registers through
        /// RegisterPanelServiceAsync and checks the panel server list.
        /// </summary>
        public static async Task<ServiceRegisterResponseMsg> OnCommsTimerActivated<T>(ServiceRegisterResponseMsg serverReg, IDistributedCache distributedCache, ILogger<T> logger, System.Threading.Timer keepAliveTimer, ServiceSettings serviceSettings)
        {
            try
            {
                if (serverReg == null)
                {
                    string response = await ServiceDistributionClient.RegisterPanelServiceAsync(1000);
                    if (!string.IsNullOrEmpty(response))
                    {
                        serverReg = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        if (serverReg != null)
                        {
                            long ticks = DateTime.Now.Ticks;
                            if (serviceSettings.LogKeepAliveMessages)
                                logger.LogInformation("Update comms server {server} ticks {ticks}ms", serverReg.QueueName, ticks / 10000);
                            await distributedCache.SetStringAsync(serverReg.QueueName, $"{ticks}", new DistributedCacheEntryOptions() { SlidingExpiration = TimeSpan.FromSeconds(50000) });
                        }
                    }
                }
                if (serverReg != null)
                {
                    if (serviceSettings.LogKeepAliveMessages)
                        logger.LogInformation("Current comms server " + serverReg.QueueName + ", keep alive message...");

                    if (await IsCommServerRegistered(serverReg, distributedCache, logger, serviceSettings))
                    {
                        long ticks = DateTime.Now.Ticks;
                        if (serviceSettings.LogKeepAliveMessages)
                            logger.LogInformation("Update comms server {server} ticks {ticks}ms", serverReg.QueueName, ticks / 10000);
                        await distributedCache.SetStringAsync(serverReg.QueueName, $"{ticks}", new DistributedCacheEntryOptions() { SlidingExpiration = TimeSpan.FromSeconds(50000) });
                    }
                    else
                    {
                        logger.LogWarning("Current comms server " + serverReg.QueueName + " no longer registered. Restarting...");
                        string response = await ServiceDistributionClient.RegisterPanelServiceAsync(1000);
                        if (!string.IsNullOrEmpty(response))
                        {
                            serverReg = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Comms service OnTimerActivated failed " + ex.Message);
            }
            finally
            {
                if (keepAliveTimer != null)
                    keepAliveTimer.Change(10000, 0);
            }
            return serverReg;
        }

        /// <summary>
        /// True only when both registrations are listed; the event list is not read when the comms
        /// check already fails.
        /// </summary>
        private async Task<bool> IsServerRegistered()
        {
            bool bRegistered = await IsCommServerRegistered(_commServerReg, _distributedCache, _logger, _serviceSettings);
            if (bRegistered)
                bRegistered = await IsEventServerRegistered(_eventServerReg, _distributedCache, _logger, _serviceSettings);
            return bRegistered;
        }

        private async Task OnTimer()
        {
            // Event round first, then comms, one after the other, with each result stored back so
            // the next round continues from it.
            _eventServerReg = await OnEventTimerActivated(_eventServerReg, _distributedCache, _logger, null, _serviceSettings);
            _commServerReg = await OnCommsTimerActivated(_commServerReg, _distributedCache, _logger, null, _serviceSettings);
            // Rescheduled only after both rounds finish, so the 10-second gap runs from the end of
            // one round to the start of the next.
            _keepAliveTimer.Change(10000, 0);
        }

        private void OnTimerActivated(object state)
        {
            // The timer callback returns at once; StartNew runs OnTimer on the thread pool, and
            // the task it returns is not awaited here.
            Task.Factory.StartNew(OnTimer);
        }
        
    }
}
