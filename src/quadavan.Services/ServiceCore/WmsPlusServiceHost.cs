/*
 * Registers this process as an event server and as a panel comms server with the service
 * distribution, and keeps both registrations alive through a shared distributed cache. RunAsync
 * starts the distribution and the dependent services in a fixed order, then arms a one-shot timer.
 * The timer callback runs a keep-alive pass and re-arms the timer for 10 seconds later. Each pass
 * registers any server that has no registration yet and looks for this server's queue name in the
 * cache's list of registered servers. If the name is listed, the pass refreshes a tick timestamp
 * stored under it; if not, it registers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using quadavan.Firmware;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Registered as an Abp singleton, so one instance holds the registration fields and the timer
    /// for the whole process.
    /// </summary>
    public class WmsPlusServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsPlusServiceHost> _logger;
        private readonly IPanelCommsService _panelService;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IEventService _eventService;
        private readonly IStatusChangedService _statusChangedService;
        private readonly IAutoActionService _autoActionService;
        private readonly IAlarmService _alarmService;
        private readonly IServiceResourceManager _serviceResourceManager;
        private readonly IDistributedCache _distributedCache;
        private readonly ServiceSettings _serviceSettings;
        /// <summary>
        /// One-shot timer with no period; each keep-alive pass re-arms it, so passes never overlap.
        /// </summary>
        private Timer? _keepAliveTimer;
        /// <summary>
        /// Null until an event-server registration reply has been parsed; while it is null, each
        /// pass tries to register.
        /// </summary>
        private ServiceRegisterResponseMsg? _eventServerReg = null;
        /// <summary>
        /// Null until a panel comms registration reply has been parsed; while it is null, each pass
        /// tries to register.
        /// </summary>
        private ServiceRegisterResponseMsg? _commServerReg = null;


        public WmsPlusServiceHost(ILogger<WmsPlusServiceHost> logger, IPanelCommsService panelService,
            IServiceDistribution serviceDistribution, IWmsPlusDataService _wmsPlusDataService, IS3FirmwareService _s3FirmwareService,
            IEventService eventService, IStatusChangedService statusChangedService, IAutoActionService autoActionService,
            IAlarmService alarmService, IServiceResourceManager serviceResourceManager, IDistributedCache distributedCache)

        {
            _logger = logger;
            _panelService = panelService;
            _serviceDistribution = serviceDistribution;
            _eventService = eventService;
            _statusChangedService = statusChangedService;
            _autoActionService = autoActionService;
            _alarmService = alarmService;
            _serviceResourceManager = serviceResourceManager;
            _distributedCache = distributedCache;

            // Falls back to default settings when none are returned, so the logging switches read
            // later always have an object behind them.
            _serviceSettings = _serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        }

        /// <summary>
        /// Each service is awaited before the next one starts, so an exception in one leaves the
        /// later ones unstarted and passes to the caller. The video service runs only when
        /// something has registered it in the Abp container.
        /// </summary>
        public async Task RunAsync()
        {

            _serviceDistribution.Start(true);

            await _alarmService.RunAsync();

            await _autoActionService.RunAsync();
            await _eventService.RunAsync();
            await _statusChangedService.RunAsync();

            await _panelService.RunAsync();

            if (IocManager.Instance.IsRegistered<IVideoService>())
            {
                var videoService = IocManager.Instance.Resolve<IVideoService>();
                await videoService.RunAsync();
            }

            // A due time of 500 ms and a period of 0 make the timer fire once; OnTimer schedules
            // every later pass.
            _keepAliveTimer = new Timer(OnTimerActivated, null, 500, 0);
        }

        /// <summary>
        /// Keeps no state of its own: the registration, cache, logger and settings all come in as
        /// parameters. Returns false when there is no registration or when the cache has no entry
        /// under the panel-server key.
        /// </summary>
        public static async Task<bool> IsCommServerRegistered<T>(ServiceRegisterResponseMsg? serverReg,
            IDistributedCache distributedCache,
            ILogger<T> logger, ServiceSettings serviceSettings)
        {
            if (serverReg != null)
            {
                if (serviceSettings.LogServerRegistration)
                    logger.LogInformation($"Processing IsServerRegistered {serverReg.ServerId}");

                var cachedValue = await distributedCache.GetStringAsync("RegisteredPanelServers");
                if (cachedValue != null)
                {
                    var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(cachedValue);
                    if (serviceSettings.LogServerRegistration)
                        logger.LogInformation("Processing IsServerRegistered, currentServers " + cachedValue);

                    // True when any listed server's id maps to this registration's queue name. For
                    // example, a list with servers 3 and 7 matches only if GetPanelServerQueue(3)
                    // or GetPanelServerQueue(7) equals QueueName.
                    return currentServers.Any(x => ServiceDistnHelper.GetPanelServerQueue(x.ServerId) == serverReg.QueueName);
                }
            }
            return false;
        }

        /// <summary>
        /// Same check as IsCommServerRegistered, but against the event-server key and
        /// GetEventServerQueue.
        /// </summary>
        public static async Task<bool> IsEventServerRegistered<T>(ServiceRegisterResponseMsg? serverReg,
            IDistributedCache distributedCache,
            ILogger<T> logger, ServiceSettings serviceSettings)
        {
            if (serverReg != null)
            {
                if (serviceSettings.LogServerRegistration)
                    logger.LogInformation($"Processing IsServerRegistered {serverReg.ServerId}");

                var cachedValue = await distributedCache.GetStringAsync("RegisteredEventServers");
                if (cachedValue != null)
                {
                    var currentServers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(cachedValue);
                    if (serviceSettings.LogServerRegistration)
                        logger.LogInformation("Processing IsServerRegistered, currentServers " + cachedValue);

                    return currentServers.Any(x => ServiceDistnHelper.GetEventServerQueue(x.ServerId) == serverReg.QueueName);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the registration to keep for the next pass. That is the one passed in, a new one
        /// from a first or repeated registration, or null while registration keeps failing. An
        /// empty reply leaves the value unchanged.
        /// </summary>
        public static async Task<ServiceRegisterResponseMsg?> OnEventTimerActivated<T>(ServiceRegisterResponseMsg? serverReg,
            IDistributedCache distributedCache,
            ILogger<T> logger, Timer? keepAliveTimer, ServiceSettings serviceSettings)
        {
            try
            {
                if (serverReg == null)
                {
                    var response =
                            await ServiceDistributionClient.RegisterEventServiceAsync();
                    if (!string.IsNullOrEmpty(response))
                    {
                        serverReg =
                            JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);

                        if (serverReg != null)
                        {
                            // The stored value is DateTime.Now.Ticks as text. The log divides it
                            // by TicksPerMillisecond (10000), so 638000000000000000 ticks logs as
                            // 63800000000000 ms.
                            var ticks = DateTime.Now.Ticks;
                            if (serviceSettings.LogKeepAliveMessages)
                                logger.LogInformation("Update event server {server} ticks {ticks}ms"
                                    , serverReg.QueueName, ticks / TimeSpan.TicksPerMillisecond);
                            // The sliding expiration of 50000 seconds, about 13.9 hours, restarts
                            // whenever the entry is read or rewritten, so each refresh keeps the
                            // entry alive.
                            await distributedCache.SetStringAsync(serverReg.QueueName, ticks.ToString(),
                                new DistributedCacheEntryOptions()
                                {
                                    SlidingExpiration = TimeSpan.FromSeconds(50000)
                                });
                        }
                    }
                }
                if (serverReg != null)
                {
                    if (serviceSettings.LogKeepAliveMessages)
                        logger.LogInformation("Current event server " + serverReg.QueueName + ", keep alive message...");
                    // A registration that the cache no longer lists is treated as lost and
                    // replaced below.
                    if (await IsEventServerRegistered(serverReg, distributedCache, logger, serviceSettings))
                    {
                        var ticks = DateTime.Now.Ticks;
                        if (serviceSettings.LogKeepAliveMessages)
                            logger.LogInformation("Update event server {server} ticks {ticks}ms"
                            , serverReg.QueueName, ticks / TimeSpan.TicksPerMillisecond);
                        await distributedCache.SetStringAsync(serverReg.QueueName, ticks.ToString(),
                            new DistributedCacheEntryOptions()
                            {
                                SlidingExpiration = TimeSpan.FromSeconds(50000)
                            });
                    }
                    else
                    { // backup server died, so restart this backup server
                        logger.LogWarning("Current event server " + serverReg.QueueName + " no longer registered. Restarting...");
                        // The new reply replaces serverReg, but no timestamp is written here. The
                        // next pass writes it once the server list holds the new queue. If the
                        // reply is empty, the old registration is kept and checked again on the
                        // next pass.
                        var response =
                                    await ServiceDistributionClient.RegisterEventServiceAsync();
                        if (!string.IsNullOrEmpty(response))
                        {
                            serverReg =
                                JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. The returned value is whatever serverReg
                // held when the exception was thrown, which can be a new registration whose
                // timestamp write failed.
                logger.LogWarning("Event service OnTimerActivated failed " + e.Message);
            }
            finally
            {
                // Re-arms only a timer that the caller passes in; OnTimer passes null and re-arms
                // its own timer.
                if (keepAliveTimer != null) keepAliveTimer.Change(10000, 0);
            }
            return serverReg;
        }

        /// <summary>
        /// Mirrors OnEventTimerActivated for the panel comms registration, using
        /// RegisterPanelServiceAsync and the panel-server list.
        /// </summary>
        public static async Task<ServiceRegisterResponseMsg?> OnCommsTimerActivated<T>(ServiceRegisterResponseMsg? serverReg,
            IDistributedCache distributedCache,
            ILogger<T> logger, Timer? keepAliveTimer, ServiceSettings serviceSettings)
        {
            try
            {
                if (serverReg == null)
                {
                    var response =
                            await ServiceDistributionClient.RegisterPanelServiceAsync(1000);
                    if (!string.IsNullOrEmpty(response))
                    {
                        serverReg =
                            JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);

                        if (serverReg != null)
                        {
                            var ticks = DateTime.Now.Ticks;
                            if (serviceSettings.LogKeepAliveMessages)
                                logger.LogInformation("Update comms server {server} ticks {ticks}ms"
                                    , serverReg.QueueName, ticks / TimeSpan.TicksPerMillisecond);
                            await distributedCache.SetStringAsync(serverReg.QueueName, ticks.ToString(),
                                new DistributedCacheEntryOptions()
                                {
                                    SlidingExpiration = TimeSpan.FromSeconds(50000)
                                });
                        }
                    }
                }
                if (serverReg != null)
                {
                    if (serviceSettings.LogKeepAliveMessages)
                        logger.LogInformation("Current comms server " + serverReg.QueueName + ", keep alive message...");
                    if (await IsCommServerRegistered(serverReg, distributedCache, logger, serviceSettings))
                    {

                        var ticks = DateTime.Now.Ticks;
                        if (serviceSettings.LogKeepAliveMessages)
                            logger.LogInformation("Update comms server {server} ticks {ticks}ms"
                            , serverReg.QueueName, ticks / TimeSpan.TicksPerMillisecond);
                        await distributedCache.SetStringAsync(serverReg.QueueName, ticks.ToString(),
                            new DistributedCacheEntryOptions()
                            {
                                SlidingExpiration = TimeSpan.FromSeconds(50000)
                            });
                    }
                    else
                    { // backup server died, so restart this backup server
                        logger.LogWarning("Current comms server " + serverReg.QueueName + " no longer registered. Restarting...");
                        var response =
                                    await ServiceDistributionClient.RegisterPanelServiceAsync(1000);
                        if (!string.IsNullOrEmpty(response))
                        {
                            serverReg =
                                JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(response);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogWarning("Comms service OnTimerActivated failed " + e.Message);
            }
            finally
            {
                if (keepAliveTimer != null) keepAliveTimer.Change(10000, 0);
            }
            return serverReg;
        }

        /// <summary>
        /// Both checks must pass; the event-list check runs only when the comms check has already
        /// succeeded.
        /// </summary>
        private async Task<bool> IsServerRegistered()
        {
            bool registered = await IsCommServerRegistered(_commServerReg, _distributedCache, _logger, _serviceSettings);
            if (registered) registered = await IsEventServerRegistered(_commServerReg, _distributedCache, _logger, _serviceSettings);
            return registered;
        }

        /// <summary>
        /// Runs the event pass and then the comms pass, and stores each returned registration back
        /// into its field for the next pass.
        /// </summary>
        private async Task OnTimer()
        {
            //Try register again if not registered yet.
            _eventServerReg = await OnEventTimerActivated(_eventServerReg, _distributedCache, _logger, null, _serviceSettings);
            _commServerReg = await OnCommsTimerActivated(_commServerReg, _distributedCache, _logger, null, _serviceSettings);
            // Re-armed only after both passes finish, so the next pass starts 10 seconds after
            // this one ends rather than on a fixed schedule. Both passes catch their own
            // exceptions, so this line is reached after a failed pass too.
            _keepAliveTimer.Change(10000, 0);
        }

        private void OnTimerActivated(Object? state)
        {
            // StartNew queues OnTimer on the thread pool and returns at once, so the timer thread
            // does not wait for the pass.
            Task.Factory.StartNew(OnTimer);
        }
    }
}
