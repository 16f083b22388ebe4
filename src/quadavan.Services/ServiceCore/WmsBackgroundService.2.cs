/*
 * Starts the service host once, then wakes every minute to log that it is alive until the stopping
 * token is cancelled, and ends the whole process with exit code 0 on a normal stop or 1 on any
 * other failure.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace quadavan.ServiceCore
{
    public sealed class WmsBackgroundService : BackgroundService
    {
        private readonly IWmsPlusServiceHost _wmsPlusServiceHost;
        private readonly ILogger<WmsBackgroundService> _logger;
        /// <summary>
        /// Set only after RunAsync completes, so the host starts once; if RunAsync throws, the
        /// general catch exits with code 1.
        /// </summary>
        private bool _running = false;
        public WmsBackgroundService(ILogger<WmsBackgroundService> logger, IWmsPlusServiceHost wmsPlusServiceHost)
        {
            _wmsPlusServiceHost = wmsPlusServiceHost;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation("WmsBackgroundService running....");
                    if(!_running)
                    {
                        await _wmsPlusServiceHost.RunAsync();
                        _running = true;
                    }
                    
                    if(!stoppingToken.IsCancellationRequested)
                        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }

                Environment.Exit(0);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                Environment.Exit(1);
            }
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("WmsBackgroundService is stopping.");
            await base.StopAsync(stoppingToken);
        }
    }
}
