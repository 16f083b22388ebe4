/*
 * Consumes messages from the "notification.event" fanout exchange and runs follow-up actions for
 * each propagated event. RunAsync starts the activity services and modules in turn.
 * OnMessageReceived reads the header from a loosely typed parse and re-parses EventCosInfo
 * messages with a typed body. PostEventProcessing sends device-specific panel requests and
 * optionally an email, then passes the event to every activity service through
 * ProcessPostEventRequest.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Threading.Tasks;

using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using EventCode = quadavan.ServiceCore.Shared.EventCode;

namespace quadavan.Services;

public class AutoActionService : LordavoServiceBase, IAutoActionService
{
    private readonly ILogger<AutoActionService> _logger;
    private readonly ServiceSettings _serviceSettings;

    private readonly ICardholderActivityService _cardholderActivityService;
    private readonly ICredentialsExpiryService _credentialsExpiryService;
    private readonly IAutomationActivityService _automationActivityService;
    private readonly AssetTrackingModule _assetTrackingModule;

    private readonly ServiceModeModule _serviceModeModule;

    private readonly TransactionLogMonitorService _transactionLogMonitorService;
    
    public AutoActionService(ILogger<AutoActionService> logger,
        IServiceResourceManager serviceResourceManager,
        ICardholderActivityService cardholderActivityService,
        ICredentialsExpiryService credentialsExpiryService,
        IAutomationActivityService automationActivityService)
        : base("lordavo.AutoActionService", "notification.event", null, "fanout")
    {
        _logger = logger;
        // Missing service settings fall back to a default instance, so later checks such as
        // LogMessageQueueOperations do not need null guards.
        _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();

        _cardholderActivityService = cardholderActivityService;
        _credentialsExpiryService = credentialsExpiryService;
        _automationActivityService = automationActivityService;
        _assetTrackingModule = new AssetTrackingModule(logger);
        _serviceModeModule = new ServiceModeModule(logger);
        _transactionLogMonitorService = new TransactionLogMonitorService(logger);
    }

    /// <summary>
    /// Starts each module in order, awaiting each one before the next. AssetTrackingModule only
    /// starts its timer and returns at once.
    /// </summary>
    public override async Task RunAsync()
    {
        // start processing modules tasks operations
        await _cardholderActivityService.RunAsync();
        await _credentialsExpiryService.RunAsync();
        await _automationActivityService.RunAsync();
        await _assetTrackingModule.RunAsync();
        await _serviceModeModule.RunAsync();

        await _transactionLogMonitorService.RunAsync();
    }

    protected override async Task<bool> OnMessageReceived(string routingKey, string qMessage)
    {
        // The first parse only reads Header.MessageType. The body is parsed again with its
        // concrete type once the type is known.
        var message = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);
        if (message != null)
        {
            var messageHeader = (IpcMsgType)message.Header.MessageType;
            if (_serviceSettings.LogMessageQueueOperations)
            {
                this._logger.LogInformation($"{this} Received {messageHeader}");
            }

            if (messageHeader == IpcMsgType.EventCosInfo)
            {
                // Perform post-processing for the propagated event
                var eventInfo = JsonSerializer.Deserialize<IpcMsg<EventCosInfo>>(qMessage)!.Body;
                await PostEventProcessing(eventInfo);
            }
        }

        // Returns true for every message, including types it ignores and messages that parse to
        // null.
        return true;
    }
    

    /// <summary>
    /// Hands the event to each activity service. Each of the first three calls has its own empty
    /// catch, so a failure in one does not stop the others.
    /// </summary>
    private async Task ProcessPostEventRequest(EventCosInfo requestInfoMsg)
    {
        try
        {
            if (_serviceSettings.LogMessageQueueOperations)
            {
                this._logger.LogInformation($"[mq] {this} Processing ProcessEventLoggedRequest {requestInfoMsg}");
            }

            if (requestInfoMsg != null)
            {
                try
                {
                    await _cardholderActivityService.ProcessActivityEvent(requestInfoMsg);
                }
                catch
                {
                }

                try
                {
                    await _credentialsExpiryService.ProcessActivityEvent(requestInfoMsg);
                }
                catch
                {
                }

                try
                {
                    await _automationActivityService.ProcessActivityEvent(requestInfoMsg);
                }
                catch
                {
                }

                // Process service mode event log
                await _serviceModeModule.ProcessActivityEvent(requestInfoMsg);
            }
        }
        catch (JsonException)
        {
            // Serialises the event back to JSON so that the warning shows its content.
            var deserialisedMessage = JsonSerializer.Serialize(requestInfoMsg);
            this._logger.LogWarning($"{this} Failed to deserialise StatusInfo {deserialisedMessage}");
        }
    }

    private async Task PostEventProcessing(EventCosInfo eventInfo)
    {
        var deviceType = UidHelper.GetDeviceType(eventInfo.DeviceUid);
        var controllerId = UidHelper.GetControllerId(eventInfo.DeviceUid);

        // When a panel comes online it recalls status for the panel and for the relay board at
        // device number 0 on the same controller, then restarts the controller's send worker.
        if (eventInfo.EventCode == EventCode.Online && deviceType == DeviceType.Panel)
        {
            // recall status request / retrieve output / input states
            await PanelCommsServiceClient.RecallStatusRequestAsync(eventInfo.DeviceUid);

            // panel may be rebooted and need to set the data send worker again to ensure we get data sync with it
            await PanelCommsServiceClient.RecallStatusRequestAsync(
                UidHelper.BuildDeviceUid(DeviceType.BoltOemBoardWithRelay, controllerId, 0));
            await PanelCommsServiceClient.StartSendRequestWorkerAsync(controllerId);
        }
        else if (eventInfo.EventCode == EventCode.Online && deviceType == DeviceType.MorphoFingerprintReader)
        {
            // The RD device UID reuses the reader's controller ID and device number.
            var deviceNumber = UidHelper.GetDeviceNumber(eventInfo.DeviceUid);
            // Retrieve Morpho RD Settings
            await PanelCommsServiceClient.RetrieveConfigRequestAsync(
                UidHelper.BuildDeviceUid(DeviceType.MorphoRd, controllerId, deviceNumber));
        }
        else if (eventInfo.EventCode == EventCode.CardHolderChanged)
        {
            this._logger.LogInformation($"Handling {eventInfo.EventCode} event");
            // The card UID is built from the user number and passed as both arguments.
            if (eventInfo.UserNumber > 0)
            {
                await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(
                    DeviceType.Card, controllerId, eventInfo.UserNumber!.Value), UidHelper.BuildDeviceUid(
                    DeviceType.Card, controllerId, eventInfo.UserNumber!.Value));
            }
        }

        // The email is sent independently of the branches above, whenever the event requests one.
        if (eventInfo.EmailOnEvent)
        {
            await NotificationServiceClient.SendEmailOnEvent(new EmailOnEventMsg()
            {
                TenantId = eventInfo.TenantId,
                OccurredTime = eventInfo.OccurredTime,
                EventDescription = eventInfo.EventDescription,
                RegionId = eventInfo.RegionId,
                ExtraInfo = $"{eventInfo.EventCode}"
            });
        }
        
        
        // Runs after the device requests and the email for every event.
        await ProcessPostEventRequest(eventInfo);
    }
}
