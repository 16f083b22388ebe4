/*
 * Starts the configured number of EventWorkers, all sharing one settings object, one localization
 * source and an optional EventPipelineMetrics instance. Settings are read once in the constructor;
 * RunAsync builds the workers and keeps them in a list.
 */
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public class EventService : IEventService, ILordaVoService
    {
        private readonly ILogger _logger;
        private readonly ILocalizationSource _localizationSource;
        private readonly ServiceSettings _serviceSettings;
        private readonly List<EventWorker> _workers = new();

        public EventService(ILogger<EventService> logger,
                            IServiceResourceManager serviceResourceManager,
                            Abp.Localization.ILocalizationManager localizationManager)
        {
            _logger = logger;
            // A missing settings object falls back to a default ServiceSettings.
            _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
            _localizationSource = localizationManager.GetSource("quadavan");
        }

        public async Task RunAsync()
        {
            // A worker count of zero or less still starts one worker.
            int workerCount = Math.Max(1, _serviceSettings.EventWorkerCount);
            _logger.LogInformation("Starting {count} EventWorker(s)", workerCount);

            // Metrics exist only when LogEventPipelineMetrics has a positive value, which also
            // sets the flush interval in seconds. Null or non-positive means no metrics; otherwise
            // every worker records into the same instance.
            EventPipelineMetrics? metrics = _serviceSettings.LogEventPipelineMetrics > 0
                ? new EventPipelineMetrics(_logger, _serviceSettings.LogEventPipelineMetrics.Value, _serviceSettings.EventPipelineMetricsAvgWindow)
                : null;

            for (int i = 0; i < workerCount; i++)
            {
                var worker = new EventWorker(i, _logger, _localizationSource, _serviceSettings, metrics);
                _workers.Add(worker);
                // Each worker's RunAsync is awaited before the next worker is created, so the next
                // one starts only once the previous call's task completes.
                await worker.RunAsync();
            }
        }
    }
}
