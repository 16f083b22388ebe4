using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The part of InactivityCardholderModule that the source lacks: its settings and the events it records.
    /// </summary>
    internal partial class InactivityCardholderModule
    {
        /// <summary>
        /// Reads the cardholder maintenance settings (the System device's configuration of that subtype, saved by
        /// CardholderMaintenanceAppService): warning and expiry periods in days, and auto void. With a period set,
        /// the activity table is built and the checks start; with none, the checks stop.
        /// </summary>
        private async Task LoadInactivitySettings()
        {
            CardholderMaintenanceForViewDto settings = null;
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var configData = await db.DeviceConfigs
                    .Join(db.Devices, config => config.DeviceId, device => device.Id, (config, device) => new { config, device })
                    .Where(x => x.device.Type == DeviceType.System && x.config.SubType == (int)SystemSubtype.CardholderMaintenance)
                    .Select(x => x.config.ConfigData)
                    .FirstOrDefaultAsync();
                if (!string.IsNullOrEmpty(configData))
                {
                    settings = JsonSerializer.Deserialize<CardholderMaintenanceForViewDto>(configData);
                }
            }

            _warningTime = TimeSpan.FromDays(settings?.InactivityWarningAfter ?? 0);
            _expiryTime = TimeSpan.FromDays(settings?.AutoExpireAfter ?? 0);
            _autoVoidEnabled = settings?.AutoVoid ?? false;

            if (_warningTime.TotalSeconds > 0 || _expiryTime.TotalSeconds > 0)
            {
                await CheckAndBuildActivityTable();
            }
            else
            {
                _trackingTimer?.Change(Timeout.Infinite, 0);
            }
        }

        /// <summary>
        /// A change of the System device's settings reloads them. While tracking is on, every event of a cardholder
        /// stamps the cardholder's last activity; the warning and expiry events this module raises (on a host uid
        /// whose number is the cardholder) mark the warning and the expiry.
        /// </summary>
        public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
        {
            if (eventCosInfo.EventCode == EventCode.DB_UPDATED && eventCosInfo.DeviceAddress == (int)DeviceType.System)
            {
                await LoadInactivitySettings();
                return;
            }

            if (_warningTime.TotalSeconds <= 0 && _expiryTime.TotalSeconds <= 0)
                return;

            int cardholderId;
            if (eventCosInfo.EventCode == EventCode.WARNING_RAISED || eventCosInfo.EventCode == EventCode.WARNING_EXPIRED)
            {
                cardholderId = UidHelper.GetDeviceNumber(eventCosInfo.DeviceUid);
            }
            else if (eventCosInfo.CardHolderId > 0)
            {
                cardholderId = eventCosInfo.CardHolderId.Value;
            }
            else
            {
                return;
            }

            var entity = new CardholderActivity
            {
                CardholderId = cardholderId,
                ActivityType = ActivityType.NotSpecified,
                DeviceUid = eventCosInfo.DeviceUid,
                EventCode = eventCosInfo.EventCode,
                RegionId = eventCosInfo.RegionId ?? 0,
                TimeStamped = eventCosInfo.OccurredTime == default ? DateTime.UtcNow : eventCosInfo.OccurredTime,
                EventDescription = eventCosInfo.EventDescription,
            };

            await _semaphore.WaitAsync();
            try
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    await CreateOrUpdateCardholderActivity(db, entity);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
