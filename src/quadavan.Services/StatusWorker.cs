/*
 * Consumes status messages whose routing key matches status.{workerId}.* and reads the header type
 * from a loosely typed deserialisation. It then dispatches to one of two handlers, which
 * deserialise the typed body, write it through the IStatusManager and notify the notification
 * service of the change. Handling is serialised per worker by _semaphoreSlim, and failures inside
 * the dispatch are logged rather than rethrown.
 */
using System.Threading.Tasks;

using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

using System.Text.Json;
using Microsoft.Extensions.Logging;

using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using Abp;

namespace quadavan.Services;

public class StatusWorker : LordavoServiceBase
{
    private readonly int _workerId;
    private readonly IStatusManager _statusMgr;
    private readonly ILogger _logger;
    private readonly ServiceSettings _serviceSettings;
    /// <summary>
    /// Lets this worker process only one message at a time; the StatusManager built for it by
    /// StatusChangedService also locks on its own.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    public StatusWorker(int workerId,
        ILogger logger,
        IStatusManager statusMgr,
        ServiceSettings serviceSettings)
        : base("lordavo.StatusService", $"status.{workerId}.*", 100, "topic")
    {
        _workerId = workerId;
        _logger = logger;
        _statusMgr = statusMgr;
        _serviceSettings = serviceSettings;
    }

    /// <summary>
    /// Used as the prefix of this worker's log lines.
    /// </summary>
    public override string ToString()
    {
        return $"StatusWorker[{_workerId}]";
    }

    protected override async Task<bool> OnMessageReceived(string routingKey, string qMessage)
    {
        if (_serviceSettings.LogMessageQueueOperations)
        {
            _logger.LogInformation($"{this} [mq] Received message on routing key '{routingKey}': {qMessage}");
        }

        // This first pass only needs the header; a malformed payload throws here, outside the try,
        // while a JSON null returns true without processing.
        IpcMsg<object>? msg = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);

        if (msg == null)
        {
            return true;
        }

        try
        {
            await _semaphoreSlim.WaitAsync();
            // Message types other than the two below fall through with no work, and the method
            // still returns true.
            switch ((IpcMsgType)msg.Header.MessageType)
            {
                case IpcMsgType.UpdateDeviceStatus:
                    await ProcessUpdateStatusRequest(qMessage);
                    break;
                case IpcMsgType.UpdateStatusInfo:
                    await ProcessUpdateInfoRequest(qMessage);
                    break;
            }
        }
        catch (Exception ex)
        {
            // ABP and disposed-object errors are logged with the exception source; any other
            // exception is logged with the message type only.
            if (ex is AbpException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{this} {ex.Source} msgType {msg.Header.MessageType}: {ex.Message}");
            }
            else
            {
                _logger.LogError($"{this} OnMessageReceived msgType {msg.Header.MessageType}: {ex.Message}");
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        return true;
    }

    private async Task ProcessUpdateStatusRequest(string qMessage)
    {
        try
        {
            IpcMsg<StatusInfoMsg>? msg = JsonSerializer.Deserialize<IpcMsg<StatusInfoMsg>>(qMessage);
            // If deserialisation yields null, reading Body throws a NullReferenceException, which
            // is not a JsonException and so is logged by the generic catch in OnMessageReceived.
            var statusInfoMsg = msg.Body;
            _logger.LogDebug("Processing status update request {info}", statusInfoMsg);

            // Update status in database
            await _statusMgr.UpdateStatusAsync(statusInfoMsg);

            // Rebroadcast the change
            await NotificationServiceClient.NotifyStatusChangedAsync(statusInfoMsg);

        }
        catch (JsonException)
        {
            _logger.LogError("Failed to deserialise StatusInfo {info}", qMessage);
        }
    }

    private async Task ProcessUpdateInfoRequest(string qMessage)
    {
        try
        {
            IpcMsg<StatusUpdateMsg>? msg = JsonSerializer.Deserialize<IpcMsg<StatusUpdateMsg>>(qMessage);
            // Only DeviceUid is rebroadcast, so a rewrite of the event code inside
            // StatusManager.UpdateStatus does not reach listeners.
            var statusUpdateMsg = msg.Body;
            _logger.LogDebug("Processing status update request {info}", statusUpdateMsg);

            // Update status in database
            await _statusMgr.UpdateStatus(statusUpdateMsg);

            // Rebroadcast the change
            await NotificationServiceClient.NotifyStatusChangedAsync(
                new StatusInfoMsg
                {
                    DeviceUid = statusUpdateMsg.DeviceUid
                });

        }
        catch (JsonException)
        {
            _logger.LogError("Failed to deserialise StatusInfo {info}", qMessage);
        }
    }
}
