/*
 * Implements IWmsPlusServiceHost for the video process. RunAsync starts service distribution and
 * then awaits the video service's RunAsync; unlike the event host, no keep-alive timer is created.
 */
using quadavan.Services;
using Abp.Dependency;
using System;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace quadavan.ServiceCore
{
    /// <summary>
    /// Hosting the video service.
    /// </summary>
    public class WmsVideoServiceHost : IWmsPlusServiceHost, ISingletonDependency
    {
        private readonly ILogger<WmsVideoServiceHost> _logger;
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IVideoService _videoService;
        

        public WmsVideoServiceHost(ILogger<WmsVideoServiceHost> logger, IServiceDistribution serviceDistribution, IVideoService videoService)
        {
            _logger = logger;
            _serviceDistribution = serviceDistribution;
            _videoService = videoService;
        }

        /// <summary>
        /// Runs the host.
        /// </summary>
        /// <returns>Task when running.</returns>
        public async Task RunAsync()
        {
            // Distribution starts before the video service, in the same order as the event host.
            _serviceDistribution.Start(true);
            await _videoService.RunAsync();
        }
    }
}
