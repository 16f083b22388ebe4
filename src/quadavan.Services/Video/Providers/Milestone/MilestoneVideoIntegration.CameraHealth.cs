/*
 * Keeps a live camera-presence feed. An outer loop connects the socket, opens a session and
 * subscribes, and an inner loop reads messages and passes each event to the handler. The handler
 * turns an event into an online or offline flag and compares it under a lock with the last flag
 * stored for that camera, so repeated events raise nothing.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using quadavan.Services.Video.Models;

namespace quadavan.Services.Video.Providers.Milestone;

/// <summary>
/// The camera-presence part of MilestoneVideoIntegration that StartCameraHealthPolling starts: a
/// WebSocket to the server's events API (/API/ws/events/v1, bearer token), a session with one
/// subscription to the camera communication events, and for each event received a CameraOffline
/// (CommunicationError/Stopped/DeviceLicenseRemoved) or CameraOnline (CommunicationStarted) for the
/// camera in its source, raised only when the camera's known state changes. A dropped socket is
/// opened again after a pause until the poll token is cancelled.
/// </summary>
public partial class MilestoneVideoIntegration
{
    /// <summary>
    /// Pause after each pass of the outer loop, whether the socket failed or closed, before a new
    /// connection is tried.
    /// </summary>
    private const int CameraHealthReconnectDelayMs = 5000;

    private async Task RunCameraHealthWebSocketAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + _bearerToken);
                var wsBase = _config.ServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? "wss://" + _config.ServerUrl.Substring("https://".Length)
                    : "ws://" + _config.ServerUrl.Substring("http://".Length);
                await ws.ConnectAsync(new Uri(wsBase + "/API/ws/events/v1"), token);

                await WsSendAsync(ws, new { Command = "startSession", CommandId = 1, SessionId = "", EventId = "" }, token);
                // The session reply is read but not inspected, so the subscription goes out only
                // after the server has answered.
                await WsReceiveAsync(ws, token);
                await WsSendAsync(ws, new
                {
                    Command = "addSubscription",
                    CommandId = 2,
                    Filters = new[]
                    {
                        new
                        {
                            Modifier = "include",
                            ResourceTypes = new[] { "cameras" },
                            SourceIds = new[] { "*" },
                            EventTypes = new[] { CommunicationError, CommunicationStopped, DeviceLicenseRemoved, CommunicationStarted }
                        }
                    }
                }, token);

                while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var message = await WsReceiveAsync(ws, token);
                    // A null message ends the read loop; the socket is then disposed and the outer
                    // loop reconnects after the pause.
                    if (message == null) break;
                    // Messages without an 'events' array, such as a command reply, are skipped.
                    if (!message.Value.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var evt in events.EnumerateArray())
                        HandleCameraHealthEvent(evt);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation of the poll token ends the polling; any other exception,
                // including a cancellation from elsewhere, is logged and retried.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("MilestoneVideoIntegration: camera health websocket error ({Error})", ex.Message);
            }

            // A cancelled pause also ends the loop.
            try { await Task.Delay(CameraHealthReconnectDelayMs, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void HandleCameraHealthEvent(JsonElement evt)
    {
        var cameraId = ExtractCameraId(evt);
        if (cameraId == null || !evt.TryGetProperty("type", out var typeEl)) return;
        var type = typeEl.GetString();
        bool online;
        // Types in _offlineEventTypes mean offline, CommunicationStarted (matched
        // case-insensitively) means online, and any other type is dropped.
        if (_offlineEventTypes.Contains(type)) online = false;
        else if (string.Equals(type, CommunicationStarted, StringComparison.OrdinalIgnoreCase)) online = true;
        else return;

        lock (_cameraOnlineLock)
        {
            // The first event for a camera is always raised; after that only a change is, so
            // Offline, Offline, Online raises two events. The event itself is raised outside the
            // lock.
            if (_cameraOnlineState.TryGetValue(cameraId, out var known) && known == online) return;
            _cameraOnlineState[cameraId] = online;
        }

        RaiseEvent(new VideoSystemEvent
        {
            Type = online ? VideoEventType.CameraOnline : VideoEventType.CameraOffline,
            CameraId = cameraId,
            Timestamp = DateTime.UtcNow
        });
    }
}
