/*
 * Runs the event, status, alarm and auto-action services in one process. RunAsync starts service
 * distribution, awaits each service's RunAsync in a fixed order, and then creates a keep-alive
 * timer. The timer callback hands its work to WmsPlusServiceHost.OnEventTimerActivated, passing
 * the last registration response and the timer. It stores the returned response for the next call.
 * Settings come from IServiceResourceManager, with a new ServiceSettings used when that returns
 * null.
 */
using System;
using System.Threading;
using quadavan.ServiceCore.Messages;
using quadavan.Services;
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Hosting the event, status, alarm and auto action services.
    /// </summary>
    public class WmsEventServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsEventServiceHost> _logger;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IEventService _eventService;
        private readonly IStatusChangedService _statusChangedService;
        private readonly IAutoActionService _autoActionService;
        private readonly IAlarmService _alarmService;
        private readonly IDistributedCache _distributedCache;
        /// <summary>
        /// Null until the first keep-alive call finishes; each call receives the current value and
        /// replaces it with its result.
        /// </summary>
        private ServiceRegisterResponseMsg _serverReg = null;
        private readonly ServiceSettings _serviceSettings;

        private Timer _keepAliveTimer;
        public WmsEventServiceHost(ILogger<WmsEventServiceHost> logger,
            IServiceDistribution serviceDistribution,
            IEventService eventService,
            IStatusChangedService statusChangedService,
            IAutoActionService autoActionService,
            IAlarmService alarmService,
            IDistributedCache distributedCache,
            IServiceResourceManager serviceResourceManager)
        {
            _logger = logger;
            _serviceDistribution = serviceDistribution;
            _eventService = eventService;
            _statusChangedService = statusChangedService;
            _autoActionService = autoActionService;
            _alarmService = alarmService;
            _distributedCache = distributedCache;
            _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        }

        public async Task RunAsync()
        {
            _serviceDistribution.Start(true);
            // Awaited in sequence: if one throws, the later services and the timer are never
            // started, and the exception reaches WmsBackgroundService, which exits with code 1.
            await _eventService.RunAsync();            
            await _statusChangedService.RunAsync();
            await _alarmService.RunAsync();
            await _autoActionService.RunAsync();
            // Due time 500 ms with period 0 fires once; the timer is passed on to
            // OnEventTimerActivated with each call.
            _keepAliveTimer = new Timer(OnTimerActivated, null, 500, 0);
        }

        /// <summary>
        /// Runs the keep alive check that the service keeps running.
        /// </summary>
        void OnTimerActivated(object state)
        {
            // The callback returns at once. The async work runs as a task that is not awaited
            // here, so _serverReg changes only when that work completes.
            Task.Factory.StartNew(async () => _serverReg = await WmsPlusServiceHost.OnEventTimerActivated<WmsEventServiceHost>(_serverReg, _distributedCache, _logger, _keepAliveTimer, _serviceSettings));            
        }       
    }
}
