/*
 * Service host that starts the comms-side services and then keeps a registration alive on a timer.
 * The constructor receives every dependency by injection and falls back to default ServiceSettings
 * when the resource manager returns none. RunAsync starts service distribution, awaits the panel,
 * data and firmware services in that order, and only then creates the keep-alive timer. Each time
 * the timer fires, work is handed to a task that calls the shared WmsPlusServiceHost handler with
 * the last registration response, the cache, the logger, the timer and the settings, and stores
 * the returned response for the next call.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Firmware;
using quadavan.Services;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// This class starts the services of this Panel Communications Service host. It implements
    /// <see cref="IWmsPlusServiceHost" /> interface.
    /// </summary>
    public class WmsCommsServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsCommsServiceHost> _logger;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IWmsPlusDataService _wmsPlusDataService;
        private readonly IS3FirmwareService _s3FirmwareService;
        private readonly IPanelCommsService _panelService;
        private readonly IDistributedCache _distributedCache;
        private System.Threading.Timer _keepAliveTimer;
        private readonly ServiceSettings _serviceSettings;
        /// <summary>
        /// Holds the last registration response; it starts null and is replaced after each timer
        /// activation.
        /// </summary>
        private ServiceRegisterResponseMsg _serverReg=null;
        /// <summary>
        /// Initializes a new instance of the <see cref="WmsCommsServiceHost" /> class.
        /// </summary>
        public WmsCommsServiceHost(ILogger<WmsCommsServiceHost> logger
            , IServiceDistribution serviceDistribution
            , IWmsPlusDataService wmsPlusDataService
            , IS3FirmwareService s3FirmwareService
            , IPanelCommsService panelService
            , IDistributedCache distributedCache
            , IServiceResourceManager serviceResourceManager)
        {
            _logger = logger;
            _serviceDistribution = serviceDistribution;
            _wmsPlusDataService = wmsPlusDataService;
            _s3FirmwareService = s3FirmwareService;
            _panelService = panelService;
            _distributedCache = distributedCache;
            _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        }
        public async Task RunAsync()
        {
            // need to start host service for other services
            _serviceDistribution.Start(true);

            await _panelService.RunAsync();
            await _wmsPlusDataService.RunAsync();
            await _s3FirmwareService.RunAsync();

            // First fires after 500 ms; period 0 means it does not repeat unless changed.
            _keepAliveTimer = new System.Threading.Timer(OnTimerActivated, null, 500, 0);
            
        }

        private void OnTimerActivated(object state)
        {
            // Moves the async work off the timer thread so the callback returns at once; the task
            // is not awaited.
            _ = Task.Factory.StartNew(async () =>
            {
                _serverReg =  await WmsPlusServiceHost.OnCommsTimerActivated<WmsCommsServiceHost>(_serverReg, _distributedCache, _logger, _keepAliveTimer, _serviceSettings);
            });
        }
    }
}
