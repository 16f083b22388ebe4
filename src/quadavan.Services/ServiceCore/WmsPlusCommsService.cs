/*
 * Background worker that starts the service distribution when it is constructed and then loops
 * once a minute until the host stops. On the first pass it awaits the service host's RunAsync, and
 * the _running flag keeps that from happening again. Cancellation during shutdown ends the loop
 * quietly; any other exception is logged and ends the process with exit code 1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using quadavan.Firmware;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.Host;

namespace quadavan.ServiceCore
{
    public sealed class WmsPlusCommsService : BackgroundService
    {
        private readonly IServiceDistribution _serviceDistribution;
        private readonly IWmsPlusServiceHost _wmsPlusServiceHost;
        private readonly ILogger<WmsPlusCommsService> _logger;
        private bool _running;

        public WmsPlusCommsService(IServiceDistribution serviceDistribution, IWmsPlusDataService _wmsPlusDataService, IS3FirmwareService _s3FirmwareService, IWmsPlusServiceHost wmsPlusServiceHost, ILogger<WmsPlusCommsService> logger)
        {
            _serviceDistribution = serviceDistribution;
            _wmsPlusServiceHost = wmsPlusServiceHost;
            // Runs when the host resolves this service, before ExecuteAsync is called.
            _serviceDistribution.Start(true);
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation("WmsPlusCommsService running....");

                    if (!_running)
                    {
                        await _wmsPlusServiceHost.RunAsync();
                        // Set only after RunAsync completes. If RunAsync throws, control goes to
                        // the general catch below, which exits the process.
                        _running = true;
                    }

                    // Passing stoppingToken lets the delay end with OperationCanceledException on
                    // shutdown, which the first catch filter absorbs.
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Host is stopping.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                // A nonzero exit code lets the process stop with a failure status instead of
                // leaving the loop dead while the process keeps running.
                Environment.Exit(1);
            }
        }
    }
}
