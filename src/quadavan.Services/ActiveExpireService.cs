/*
 * Moves stored credentials between Normal, Inactive and Expired according to their start and end
 * dates, and pushes each change out to access panels. A one-shot timer first fires five minutes
 * after the module is built. It runs three passes in a fixed order: deactivate credentials that
 * have not started yet, reactivate inactive ones whose window is now open, then expire any whose
 * end date has passed. Each change is saved before it is audit-logged and sent to the panels. The
 * public service only creates the module and forwards calls to it, so the timer starts as soon as
 * the service is constructed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using quadavan.Application.Shared;
using quadavan.Core.Utils;
using quadavan.DataTransferObject;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Shared.Common;
using quadavan.ServiceCore.Redis;
using System.Net.Sockets;
using System.Reflection.Metadata;
using quadavan.Services;


namespace quadavan.Services
{
    internal partial class CredentialsExpiryModule : ServiceModuleBase
    {
        private Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Created with no repeat period, so it fires once per arming; OnTimer re-arms it after
        /// every run.
        /// </summary>
        private System.Threading.Timer _trackingTimer;

        public CredentialsExpiryModule(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
            // A five-minute due time with an infinite period makes this a single shot; the
            // repeating schedule comes from the Change call in OnTimer.
            _trackingTimer = new System.Threading.Timer(OnTimer, null, TimeSpan.FromMinutes(5), System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Does nothing for credentials with no CardHolderId. Otherwise it joins UserNumbers to
        /// Devices to get each panel's name, and skips slots with UserNo of zero or less. For every
        /// matching panel it sends a delete and writes one audit entry. The reason text is appended
        /// directly, so " (future start date)" gives "removed from panel:X (future start date)".
        /// </summary>
        private async Task RemoveCredentialFromPanels(WmsCredential credential, quadavanDbContext db, string reason)
        {
            if (credential.CardHolderId != null)
            {
                var controllerUserNoPairs = await db.UserNumbers
                    .Join(db.Devices,
                        num => num.ControllerId,
                        dev => dev.Id,
                        (num, dev) => new { num, dev })
                    .Where(joined => joined.num.CredentialId == credential.Id &&
                                     joined.num.UserNo > 0)
                    .Select(c => new
                    {
                        ControllerId = c.num.ControllerId,
                        UserNo = c.num.UserNo,
                        Name = c.dev.Name
                    })
                    .ToListAsync();

                if (controllerUserNoPairs.Any())
                {
                    foreach (var item in controllerUserNoPairs)
                    {
                        await CardHolderServiceClient.DeleteUserRequestAsync(item.ControllerId, item.UserNo);

                        await EventServiceClient.RaiseSingleEntryAuditLogEventAsync(new UmsAuditInfo
                        {
                            DeviceName = credential.Name,
                            EventUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, credential.Id),
                            DeviceType = DeviceType.Credential,
                            DbActionType = DbActionType.Delete,
                            OtherInfo = $": credentials {credential.Name} removed from panel:{item.Name}{reason}",
                            ChangeLogs = new List<ChangeLog>()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Writes the status change as an Update audit entry. The message is appended after the
        /// credential name, as in "credentials X expired".
        /// </summary>
        private async Task LogCredentialStatusChangeAsync(WmsCredential credential, string message)
        {
            await EventServiceClient.RaiseSingleEntryAuditLogEventAsync(new UmsAuditInfo
            {
                DeviceName = credential.Name,
                EventUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, credential.Id),
                DeviceType = DeviceType.Credential,
                DbActionType = DbActionType.Update,
                OtherInfo = $": credentials {credential.Name} {message}",
                ChangeLogs = new List<ChangeLog>()
            });
        }

        private async Task ProcessCredentialExpiryAsync()
        {
            // All three passes share this context and one timestamp, so a credential is judged
            // against the same instant in every pass.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var currentTime = DateTime.UtcNow;

                // 将is_active为true且current时间小于start_date的credential is_active设置为false
                var futureCredentials = await db.Credentials
                    .Where(e => e.Status == CredentialStatus.Normal &&
                               e.StartDate != null &&
                               e.StartDate > currentTime)
                    .ToListAsync();

                // Saving inside the loop keeps each status change even if a later audit or panel
                // call throws. When that happens, the exception ends the run and the remaining
                // credentials wait for the next timer tick.
                foreach (var credential in futureCredentials)
                {
                    credential.Status = CredentialStatus.Inactive;
                    db.Credentials.Update(credential);
                    db.SaveChanges();

                    await LogCredentialStatusChangeAsync(credential, "set to inactive");
                    await RemoveCredentialFromPanels(credential, db, " (future start date)");
                }

                // 将is_active为false且current时间不小于start_date且current时间小于endDate的credential的is_active设置为true
                var passedFutureCredentials = await db.Credentials
                   .Where(e => e.Status == CredentialStatus.Inactive &&
                       (e.StartDate == null || e.StartDate <= currentTime) &&
                       (e.EndDate == null || e.EndDate > currentTime))
                .ToListAsync();

                // This pass requires StartDate <= now, so credentials just deactivated by the
                // first pass stay inactive. It also requires EndDate > now, so an inactive
                // credential whose window has already closed is left for the expiry pass.
                foreach (var credential in passedFutureCredentials)
                {
                    credential.Status = CredentialStatus.Normal;
                    db.Credentials.Update(credential);
                    db.SaveChanges();

                    await LogCredentialStatusChangeAsync(credential, "set to normal");
                    await AddCredentialToPanels(credential, db, " (passed future start date)");
                }

                // Runs last, so it also catches credentials the first pass set to Inactive whose
                // end date has already gone by. A credential with EndDate exactly equal to the
                // current time counts as expired.
                var expiredCredentials = await db.Credentials
                    .Where(e => (e.Status == CredentialStatus.Normal || e.Status == CredentialStatus.Inactive) &&
                               e.EndDate != null &&
                               e.EndDate <= currentTime)
                    .ToListAsync();

                foreach (var credential in expiredCredentials)
                {
                    credential.Status = CredentialStatus.Expired;
                    db.Credentials.Update(credential);
                    db.SaveChanges();

                    await LogCredentialStatusChangeAsync(credential, "expired");
                    await RemoveCredentialFromPanels(credential, db, "");
                }
            }
        }
         /// <summary>
         /// Failures are logged and never stop the schedule.
         /// </summary>
         private async void OnTimer(object o)
        {
            try
            {
                await ProcessCredentialExpiryAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing credential expiry");
            }
            finally
            {
                // Re-arming in finally starts the next five-minute wait only after this run ends,
                // whether it succeeded or threw, so two runs never overlap.
                _trackingTimer.Change(TimeSpan.FromMinutes(5), System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// The expiry work is driven by the timer armed in the constructor, so nothing is started
        /// here.
        /// </summary>
        public override Task RunAsync()
        {
            return Task.CompletedTask;
        }

        public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
        {
            if (eventCosInfo.EventCode == umsEventType.UMS_EVENT_IP_DEVICE_ACTIVATED)
            {
                int? deviceAddress = eventCosInfo.DeviceAddress;
            }
        }
    }


    /// <summary>
    /// Builds its module in the constructor and passes its own logger to it, so the expiry timer
    /// runs from construction onward, whether or not Run is called.
    /// </summary>
    public class CredentialsExpiryService : ICredentialsExpiryService, ILordaVoService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ICredentialsExpiryService> _logger;
        private CredentialsExpiryModule _credentialsExpiryModule;

        public CredentialsExpiryService(Microsoft.Extensions.Logging.ILogger<ICredentialsExpiryService> logger)
        {
            _logger = logger;
            _credentialsExpiryModule = new CredentialsExpiryModule(logger);
        }

        public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
        {
            await _credentialsExpiryModule.ProcessActivityEvent(eventCosInfo);
        }

        /// <summary>
        /// Queues RunAsync on the thread pool and returns at once without awaiting it.
        /// </summary>
        public void Run()
        {
            Task.Run(async () => await RunAsync());
        }

        public async Task RunAsync()
        {
            await _credentialsExpiryModule.RunAsync();
        }
    }
}
