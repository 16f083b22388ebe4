/*
 * Starts the event-processing side of the service in a fixed order (service distribution
 * registration, then events, alarms and auto actions) and then arms a keep-alive timer. Each
 * firing hands the last registration response, the cache, logger, timer and settings to
 * WmsPlusServiceHost.OnEventTimerActivated and stores what it returns for the next call.
 */
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    public class WmsEventServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsEventServiceHost> _logger;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IEventService _eventService;
        private readonly IAutoActionService _autoActionService;
        private readonly IAlarmService _alarmService;
        private readonly IDistributedCache _distributedCache;

        private readonly ServiceSettings _serviceSettings;

        private Timer _keepAliveTimer;

        /// <summary>
        /// Null until the first keep-alive call returns; each result replaces it and is passed into
        /// the next call.
        /// </summary>
        private ServiceRegisterResponseMsg _serverReg = null;


        public WmsEventServiceHost(ILogger<WmsEventServiceHost> logger, IServiceDistribution serviceDistribution, IEventService eventService,
                                     IAutoActionService autoActionService, IAlarmService alarmService,
                                     IDistributedCache distributedCache, IServiceResourceManager serviceResourceManager)
        {
            _logger = logger;
            _serviceDistribution = serviceDistribution;
            _eventService = eventService;
            _autoActionService = autoActionService;
            _alarmService = alarmService;
            _distributedCache = distributedCache;
            // Falls back to default settings when none are returned, so _serviceSettings is never
            // null.
            _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        }

        public async Task RunAsync()
        {
            // Register local service with Comms and start server
            await _serviceDistribution.StartAsync(true);
            // Start Event Service
            await _eventService.RunAsync();
            // Start Alarm Service
            await _alarmService.RunAsync();
            // Start AutoAction Service
            await _autoActionService.RunAsync();

            // Due after 500 ms with period 0, so this timer fires once; the timer object itself is
            // passed to the keep-alive handler.
            _keepAliveTimer = new Timer(OnTimerActivated, null, 500, 0);
        }


        private void OnTimerActivated(object state)
        {
            // The callback returns at once; the keep-alive work runs on the thread pool and its
            // task is not awaited.
            Task.Factory.StartNew(async () =>
            {
                var response = await WmsPlusServiceHost.OnEventTimerActivated(_serverReg, _distributedCache, _logger, _keepAliveTimer, _serviceSettings);

                return _serverReg = response;
            });
        }
    }
}
