/*
 * Checks devices for overdue servicing on a daily one-shot timer and runs follow-up actions for
 * logged events. AutoActionService handles EventLogged queue messages by passing them straight to
 * the activity services. RunAsync also starts PostEventWorkerTask, which polls RawEvents rows of
 * PostEvents priority for server 1, up to 20 at a time. Each row goes through PostEventProcessing,
 * which sends panel requests and an optional email and then calls ProcessPostEventRequest. Handled
 * rows are deleted in batches of five, and an empty poll backs off for up to five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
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
        // The timer first fires after 1000 ms and has a period of 0, so it stays one-shot until
        // the callback reschedules it.
        _trackingTimer = new Timer(OnCheckNextServiceDue, null, 1000, 0);
        return Task.CompletedTask;
    }

    private async void OnCheckNextServiceDue(object state)
    {
        using var db = quadavanServiceDbContext.CreateDbContext();
        try
        {
            // Once raised, the event is not raised again, because LastModificationTime then passes
            // NextServiceDue. A new event needs a later due date.
            var dueItems = await db.Devices
                .Where(dev => !dev.IsDeleted && dev.NextServiceDue != null && dev.NextServiceDue < DateTime.UtcNow && (dev.LastModificationTime == null || dev.LastModificationTime < dev.NextServiceDue))
                .ToListAsync();

            foreach (var item in dueItems)
            {
                await RaiseEventAsync(item.DeviceUid, EventCode.DeviceRequireServicing);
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
            // Period 0 keeps the timer one-shot. This step runs after both success and failure.
            var delay = TcUtility.GetTimeSpanForTomorrow() + TimeSpan.FromHours(4);
            _trackingTimer?.Change((int)delay.TotalMilliseconds, 0);
        }
    }
}

public class AutoActionService : UmsServiceBase, IAutoActionService, ILordaVoService
{
    private readonly ILogger<AutoActionService> _logger;
    private readonly ServiceSettings _serviceSettings;
    private readonly ICardholderActivityService _cardholderActivityService;
    private readonly ICredentialsExpiryService _credentialsExpiryService;
    private readonly IAutomationActivityService _automationActivityService;
    private readonly AssetTrackingModule _assetTrackingModule;
    private readonly ServiceModeModule _serviceModeModule;
    private readonly TransactionLogMonitorService _transactionLogMonitorService;
    /// <summary>
    /// These limits are set in RunAsync before the worker starts, so the worker sees them from its
    /// first poll.
    /// </summary>
    private CancellationToken _ct;
    private int _serverId;
    private int _recordLimit;
    private int _processedLimit;

    public AutoActionService(ILogger<AutoActionService> logger, 
        IServiceResourceManager serviceResourceManager, ICardholderActivityService cardholderActivityService, 
        ICredentialsExpiryService credentialsExpiryService, IAutomationActivityService automationActivityService) : base("quadavan.AutoActionService", true, "notification.event", RabbitMQ.Client.ExchangeType.Fanout)
    {   
        _logger = logger;
        
        _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
        _cardholderActivityService = cardholderActivityService;
        _credentialsExpiryService = credentialsExpiryService;
        _automationActivityService = automationActivityService;
	    _assetTrackingModule = new AssetTrackingModule(logger);
        _serviceModeModule = new ServiceModeModule(logger);
        _transactionLogMonitorService = new TransactionLogMonitorService(logger);
    }

    public override async Task RunAsync()
    {
        await _cardholderActivityService.RunAsync();
        await _credentialsExpiryService.RunAsync();
        await _automationActivityService.RunAsync();
        await _assetTrackingModule.RunAsync();
        await _serviceModeModule.RunAsync();
        await _transactionLogMonitorService.RunAsync();
        _serverId = 1;
        _recordLimit = 20;
        _processedLimit = 5;

        // The token comes from a source local to RunAsync. The worker checks it after each poll.
        using var tokenSource = new CancellationTokenSource();
        _ct = tokenSource.Token;

        // StartNew with an async delegate returns a wrapped task that completes at the worker's
        // first await. RunAsync therefore returns while the polling loop keeps running.
        await Task.Factory.StartNew(PostEventWorkerTask, _ct);
    }

    protected override async Task OnMessageReceived(object sender, RabbitMQ.Client.Events.BasicDeliverEventArgs ea)
    {
        var body = ea.Body.ToArray();
        var message = Encoding.UTF8.GetString(body);

        var ipcMsg = JsonSerializer.Deserialize<IpcMsg<object>>(message);

        if (ipcMsg != null)
        {
            IpcMsgType ipcMsgType = (IpcMsgType)ipcMsg.Header.MessageType;
            if (_serviceSettings.LogMessageQueueOperations) _logger.LogInformation($"{this} Received {ipcMsgType}");

            // Only EventLogged is handled here. It goes straight to the activity services, without
            // the panel requests and email that rows in the RawEvents table receive.
            if (ipcMsgType == IpcMsgType.EventLogged)
            {
                var requestInfoMsg = JsonSerializer.Deserialize<IpcMsg<EventCosInfo>>(message).Body;
                await ProcessPostEventRequest(requestInfoMsg);
            }
        }
    }

    private async Task ProcessPostEventRequest(EventCosInfo requestInfoMsg)
    {
        try
        {
            if (_serviceSettings.LogMessageQueueOperations)
            {
                _logger.LogInformation($"[mq] {this} Processing ProcessEventLoggedRequest {requestInfoMsg}");
            }

            if (requestInfoMsg != null)
            {
                try { await _cardholderActivityService.ProcessActivityEvent(requestInfoMsg); } catch { }
                try { await _credentialsExpiryService.ProcessActivityEvent(requestInfoMsg); } catch { }
                try { await _automationActivityService.ProcessActivityEvent(requestInfoMsg); } catch { }
                await _serviceModeModule.ProcessActivityEvent(requestInfoMsg);
            }
        }
        catch (JsonException)
        {
            var msg = JsonSerializer.Serialize(requestInfoMsg);
            _logger.LogWarning($"{this} Failed to deserialise StatusInfo {msg}");
        }
    }

    /// <summary>
    /// Replaces the context by reference when there is none yet or it cannot connect, so the
    /// caller's variable points to the new one.
    /// </summary>
    private static void CheckDbConnection(ref quadavan.EntityFrameworkCore.quadavanDbContext db)
    {
        if (db == null || !db.Database.CanConnect())
        {
            // reset db
            db = quadavanServiceDbContext.CreateDbContext();
        }
    }

    private async Task PostEventProcessing(EventCosInfo eventInfo)
    {
        var deviceType = UidHelper.GetDeviceType(eventInfo.DeviceUid);
        var controllerId = UidHelper.GetControllerId(eventInfo.DeviceUid);

        // For a controller this recalls status for the controller and for the device group at
        // number 0, then restarts its send worker.
        if ((eventInfo.EventCode == EventCode.PanelOffline) && (deviceType == DeviceType.Controller))
        {
            await PanelCommsServiceClient.RecallStatusRequestAsync(eventInfo.DeviceUid);
            await PanelCommsServiceClient.RecallStatusRequestAsync(UidHelper.BuildDeviceUid(DeviceType.DeviceGroup, controllerId, 0));
            await PanelCommsServiceClient.StartSendRequestWorkerAsync(controllerId);
        }
        else if ((eventInfo.EventCode == EventCode.PanelOffline) && (deviceType == DeviceType.Reader))
        {
            var readerId = UidHelper.GetDeviceNumber(eventInfo.DeviceUid);
            // The card UID uses the reader's device number.
            await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(DeviceType.Card, controllerId, readerId));
        }
        else if ((int)eventInfo.EventCode == 208)
        {
            _logger.LogInformation($"Handling {eventInfo.EventCode} event");
            if (eventInfo.UserNumber > 0) {
                // UserNumber is known to be positive here, so the fallback to 0 is not reached.
                var cardUserId = eventInfo.UserNumber ?? 0; 
                await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(DeviceType.CardUser, controllerId, cardUserId), UidHelper.BuildDeviceUid(DeviceType.CardUser, controllerId, cardUserId));
            }
        }

        if (eventInfo.EmailOnEvent)
        {
            await NotificationServiceClient.SendEmailOnEvent(new EmailOnEventMsg(){ TenantId = eventInfo.TenantId, OccurredTime = eventInfo.OccurredTime, EventDescription = eventInfo.EventDescription, RegionId = eventInfo.RegionId, ExtraInfo = $"{eventInfo.EventCode}"});
        }

        await ProcessPostEventRequest(eventInfo);
    }

    /// <summary>
    /// Deletes rows only after they are handled. A row that throws is logged and left in the table,
    /// so the next poll fetches it again in Id order.
    /// </summary>
    private async Task ProcessEvents(List<RawEvent> rawEvents, quadavan.EntityFrameworkCore.quadavanDbContext db)
    {
        var proccesedItems = new List<RawEvent>();
        ErrorCode processStatus = ErrorCode.Success;

        foreach (var evt in rawEvents)
        {
            try
            {
                if (_serviceSettings.LogRawEventStorage) _logger.LogDebug($"Begin process PostEvents {evt.Id}");
                var commsMsg = JsonSerializer.Deserialize<CommsMsg>(evt.EventInfo);
                
                if (evt.EventPriority == RawEventPriority.PostEvents)
                {
                    var postEventInfo = JsonSerializer.Deserialize<EventCosInfo>(commsMsg.Payload);
                    await PostEventProcessing(postEventInfo);
                }

                if (processStatus == ErrorCode.Failed)
                {
                    _logger.LogError($"Processed PostEvents {evt.Id} failed");
                    break;
                }
                else
                {
                    proccesedItems.Add(evt);
                    if (_serviceSettings.LogRawEventStorage) _logger.LogDebug($"Processed PostEvents {evt.Id}");

                    // For example, with 12 rows where row 7 fails: rows 1–5 are deleted, then 6,
                    // 8, 9, 10 and 11 are deleted. Row 12 is deleted after the loop and row 7
                    // stays.
                    if (proccesedItems.Count >= _processedLimit)
                    {
                        // Clear the processed items from db in batch
                        db.RawEvents.RemoveRange(proccesedItems);
                        db.SaveChanges();
                        proccesedItems.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to process PostEvents {evt.Id}: {ex.Message}");
            }
        }

        // Clear the processed items from db
        if (proccesedItems.Count > 0)
        {
            db.RawEvents.RemoveRange(proccesedItems);
            db.SaveChanges();
        }

        if (processStatus == ErrorCode.Failed)
        {
            // Wait 2 seconds for db to come up
            await Task.Delay(2000);
        }

        if (_serviceSettings.LogRawEventStorage) _logger.LogDebug($"Processed PostEvents completed");
    }

    /// <summary>
    /// Loops until cancellation, reusing one context across polls. The context starts null, so the
    /// first CheckDbConnection creates it.
    /// </summary>
    private async Task PostEventWorkerTask()
    {
        _ct.ThrowIfCancellationRequested();
        bool moreToDo = true;
        quadavan.EntityFrameworkCore.quadavanDbContext db = null;
        int emptyCount = 0;

        while (moreToDo)
        {
            try
            {
                CheckDbConnection(ref db);

                if (db?.Database.CanConnect() == true)
                {
                    // Takes at most _recordLimit (20) PostEvents rows for this server, oldest Id
                    // first. Rows left after failures still count toward the 20.
                    var rawEventsItems = db.RawEvents
                        .Where(e => e.ServerId == _serverId && e.EventPriority == RawEventPriority.PostEvents)
                        .OrderBy(e => e.EventPriority).ThenBy(e => e.Id)
                        .Take(_recordLimit).ToList();

                    if (rawEventsItems.Count > 0)
                    {
                        emptyCount = 0;
                        await ProcessEvents(rawEventsItems, db);
                    }
                    else
                    {
                        emptyCount++;
                        // Integer division gives 1 s for empty counts 1–4, 2 s for 5–9, 3 s for
                        // 10–14, 4 s for 15–19 and 5 s for 20–24. From 25 the computed 6 is
                        // capped. Any poll that finds rows resets the count.
                        int delay = ((emptyCount * 2) / 10) + 1; // 1 second until we hit a total count of 5

                        if (delay > 5)
                        {
                            delay = 5; // max delay out at 5
                        }

                        await Task.Delay(delay * 1000);
                    }

                    if (_ct.IsCancellationRequested)
                    {
                        // moreToDo is cleared before the throw, so the loop still ends once the
                        // catch below has logged the cancellation.
                        moreToDo = false;
                        _ct.ThrowIfCancellationRequested();
                        _logger.LogError($"PostEventWorkerTask: IsCancellationRequested");
                        break;
                    }
                }
                else
                {
                    // Throttle checking if db is online
                    _logger.LogError($"PostEventWorkerTask: Unable to connect to database, wait and try again");
                    await Task.Delay(5000);
                }
            }
            catch (Exception ex)
            {
                // The loop retries straight away after logging, with no delay.
                _logger.LogError($"PostEventWorkerTask: {ex.Message}");
            }
        }
    }

}
