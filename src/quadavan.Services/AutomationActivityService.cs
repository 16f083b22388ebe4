/*
 * Exposes an automation activity service that hands events and the run loop to one
 * AutomationActivityModule, built in the constructor with the same logger and resource manager. It
 * also turns a report device record into a ReportTemplate. ProcessActivityEvent and RunAsync only
 * await the module, while Run starts RunAsync on the thread pool without waiting for it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public class AutomationActivityService : IAutomationActivityService, ILordaVoService
{
    private readonly ILogger<IAutomationActivityService> _logger;
    AutomationActivityModule _automationActivityModule;

    public AutomationActivityService(ILogger<IAutomationActivityService> logger, IServiceResourceManager serviceResourceManager)
    {
        _logger = logger;
        _automationActivityModule = new AutomationActivityModule(logger, serviceResourceManager);
    }

    public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
    {
        await _automationActivityModule.ProcessActivityEvent(eventCosInfo);
    }

    public void Run()
    {
        // The task is not awaited or kept, so Run returns as soon as RunAsync is queued.
        Task.Run(async () => await RunAsync());
    }

    public async Task RunAsync()
    {
        await _automationActivityModule.RunAsync();
    }

    /// <summary>
    /// Returns null when no device has this id or the device is not of type Report, so callers must
    /// check for null.
    /// </summary>
    public static async Task<ReportTemplate> GetReportTemplateAsync(int reportTemplateId, quadavanDbContext db)
    {
        var device = await db.Devices.FirstOrDefaultAsync(e => e.Id == reportTemplateId);
        if (device is not null && device.Type == DeviceType.Report)
        {
            // The report type is the device's Address value cast to ReportType.
            var reportTemplate = new ReportTemplate()
            {
                ReportType = (ReportType)device.Address.Value
            };

            if (device.Identity is not null)
            {
                // Identity holds JSON for a ReportDto. Only its Parameters are copied. If Identity
                // is null or deserialises to null, the template keeps its default Parameters.
                var settings = JsonSerializer.Deserialize<ReportDto>(device.Identity);
                if (settings is not null)
                {
                    reportTemplate.Parameters = settings.Parameters;
                }
            }
            return reportTemplate;
        }

        return null;
    }
}
