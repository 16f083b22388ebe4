/*
 * Singleton that reads service settings when it is constructed and starts the panel comms service
 * in the background. Run returns at once. Any exception from the panel service is logged as
 * critical inside the background task and is not passed back to the caller.
 */
using Abp.Dependency;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using quadavan;
using quadavan.Services;

namespace quadavan.ServiceCore
{
    public class WmsPlusServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsPlusServiceHost> _logger;
        private readonly IPanelCommsService _panelService;
        private readonly IServiceResourceManager _serviceResourceManager;
        
        public WmsPlusServiceHost(ILogger<WmsPlusServiceHost> logger, IPanelCommsService panelService, IEventService _ES, IAutoActionService _AAS, IServiceResourceManager serviceResourceManager)
        {
            _logger = logger;
            _panelService = panelService;
            _serviceResourceManager = serviceResourceManager;

            // Settings are loaded once, when the singleton is first resolved.
            _serviceResourceManager.GetServiceSettings();
        }

        public void Run()
        {
             // The task is neither awaited nor kept, so failures are seen only through the log in
             // the catch block below.
             Task.Run(async () =>
             {
                 try
                 {
                     await _panelService.RunAsync();
                 }
                 catch (Exception ex)
                 {
                     _logger.LogCritical(ex, "Panel comms service stopped with an exception.");
                 }
             });
        }
    }
}
