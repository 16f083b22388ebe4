/*
 * Hosted service that starts the registered IWmsPlusServiceHost once, then waits in one-minute
 * steps until the host asks it to stop. It never returns normally; it ends the whole process with
 * Environment.Exit.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Abp.Collections.Extensions;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace quadavan.ServiceCore
{
    public sealed class WmsBackgroundService : BackgroundService
    {
        private readonly IWmsPlusServiceHost _wmsPlusServiceHost;
        private readonly ILogger<WmsBackgroundService> _logger;
        /// <summary>
        /// Set only after RunAsync completes, so the host is started once even though the loop
        /// repeats every minute. A throwing RunAsync never sets it and leads to the exit code 1
        /// path.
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
                    _logger.LogInformation($"{nameof(WmsBackgroundService)} running....");

                    if (!_running)
                    {
                        await _wmsPlusServiceHost.RunAsync();
                        _running = true;
                    }

                    // Checked again so that no delay starts when a stop arrives while RunAsync is
                    // still running.
                    if (!stoppingToken.IsCancellationRequested)
                        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }

                // Both paths end the process directly: exit code 0 after a normal stop, 1 after
                // any other exception. Cancelling the delay throws, and a stop during the wait
                // ends with code 0 too.
                Environment.Exit(0);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The message is passed as a template argument, so braces in it are not read as
                // placeholders.
                _logger.LogError(ex, "{Message}", ex.Message);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The base StopAsync cancels stoppingToken and waits for ExecuteAsync, which then reaches
        /// one of its Environment.Exit calls.
        /// </summary>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation($"{nameof(WmsBackgroundService)} is stopping.");
            await base.StopAsync(stoppingToken);
        }
    }
}
