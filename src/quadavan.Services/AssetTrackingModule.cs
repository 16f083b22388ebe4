/*
 * Raises a service-required event for each device whose service due date has passed and has not
 * yet been handled. It runs once a second after start, then reschedules itself for the next day
 * through the same one-shot timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

internal class AssetTrackingModule : ServiceModuleBase
{
    private readonly ILogger _logger;
    private System.Threading.Timer _trackingTimer;

    public AssetTrackingModule(ILogger logger)
    {
        _logger = logger;
    }

    public override Task RunAsync()
    {
        // A period of zero makes the timer one-shot, so each later run happens only because the
        // callback calls Change.
        _trackingTimer = new System.Threading.Timer(OnCheckNextServiceDue, null, TimeSpan.FromSeconds(1),
            TimeSpan.Zero);

        return Task.CompletedTask;
    }

    private async void OnCheckNextServiceDue(object state)
    {
        using (var db = quadavanServiceDbContext.CreateDbContext())
        {
            try
            {
                // A device qualifies once per due date. Stamping LastModificationTime after
                // raising puts it past NextServiceDue, so the device is skipped until its due date
                // moves later.
                var duedevices = await db.Devices
                    .Where(dev => !dev.IsDeleted && dev.NextServiceDue != null &&
                                  dev.NextServiceDue < DateTime.UtcNow &&
                                  (dev.LastModificationTime == null || dev.LastModificationTime < dev.NextServiceDue))
                    .ToListAsync();

                foreach (var item in duedevices)
                {
                    await RaiseEventAsync(item.DeviceUid, EventCode.ServiceRequired);
                    item.LastModificationTime = DateTime.UtcNow;
                    db.Devices.Update(item);
                }

                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to process OnCheckNextServiceDue " + ex.Message);
            }
            finally
            {
                // Update the interval of trigger
                // Check again 4 hours after midnight
                TimeSpan interval = TcUtility.GetTimeSpanForTomorrow() + TimeSpan.FromHours(4);
                // Period 0 keeps the timer one-shot. This step runs whether or not the query
                // succeeded.
                _trackingTimer?.Change((int)interval.TotalMilliseconds, 0);
            }
        }
    }
}
