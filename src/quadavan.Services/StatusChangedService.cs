/*
 * Starts the configured number of StatusWorker instances and keeps them in _workers. Each worker
 * gets its own DataManager and a StatusManager that skips the initial controller status pass.
 */
using System.Threading.Tasks;

using Abp;
using Abp.Localization;

using Microsoft.Extensions.Logging;

using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

using NotificationServiceClient = quadavan.ServiceCore.Api.NotificationServiceClient;
using EventCode = quadavan.ServiceCore.Shared.EventCode;

namespace quadavan.Services;

/// <summary>
/// Captures the latest changed status sent from the Status service.
/// </summary>
public class StatusChangedService : IStatusChangedService, ILordaVoService
{
    private readonly ILogger _logger;
    private readonly ILocalizationManager _localizationManager;
    private readonly List<StatusWorker> _workers = new();
    private readonly ServiceSettings _serviceSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatusChangedService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance for this type.</param>
    public StatusChangedService(
        ILogger<StatusChangedService> logger,
        IServiceResourceManager serviceResourceManager,

        ILocalizationManager localizationManager)
    {
        _logger = logger;
        // Missing settings fall back to defaults so RunAsync can still read EventWorkerCount.
        _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new();
        _localizationManager = localizationManager;
    }

    /// <inheritdoc cref="IStatusChangedService" />
    public async Task RunAsync()
    {
        // At least one worker starts even when EventWorkerCount is zero or negative.
        int workerCount = Math.Max(1, _serviceSettings.EventWorkerCount);
        _logger.LogInformation("Starting {count} StatusWorker(s)", workerCount);
        for (int i=0;i<workerCount;i++)
        {
            var dataManager = new DataManager(_localizationManager.GetSource("quadavan"));
            var statusManager = new StatusManager(dataManager, false);

            // The index i becomes the worker id, which StatusWorker puts into its routing pattern
            // status.{i}.*.
            var worker = new StatusWorker(i, _logger, statusManager, _serviceSettings);
            _workers.Add(worker);
            // Workers are awaited in turn, so the next worker is created only after the previous
            // RunAsync task completes.
            await worker.RunAsync();
        }
    }
}
