using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using quadavan.Services.Video.Models;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Video.Providers.Milestone;

/// <summary>
/// Real Milestone XProtect VMS integration.
/// Authenticates via IDP/connect/token, polls /API/rest/v1/alarms for events,
/// and subscribes to system events over a WebSocket for camera presence detection.
/// </summary>
public partial class MilestoneVideoIntegration : VideoIntegrationBase, IDisposable
{
    private readonly ILogger<MilestoneVideoIntegration> _logger;
    public override string ProviderName => "Milestone";

    /// <summary>
    /// 3,000,000 ms = 50 minutes, the same span added to _tokenExpiresAt on every successful fetch.
    /// </summary>
    private const int TokenRefreshIntervalMs = 3000000;
    private const int AlarmPollIntervalMs = 5000;

    // Milestone system-event type GUIDs (XProtect system event definitions).
    // The first three mean a device has fallen offline.
    private const string CommunicationError = "a334af1c-4b4b-4957-9e5f-ab8ca07feab6";
    private const string CommunicationStopped = "0ee90664-2924-42a0-a816-4129d0ecabdc";
    private const string DeviceLicenseRemoved = "65d84f0c-f671-4f99-a502-c0f470f72131";
    private const string CommunicationStarted = "dd3e6464-7dc0-405a-a92f-6150587563e8";
    /// <summary>
    /// OrdinalIgnoreCase, so event type GUIDs match regardless of letter case. CommunicationStarted
    /// is not in this set.
    /// </summary>
    private static readonly HashSet<string> _offlineEventTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        CommunicationError, CommunicationStopped, DeviceLicenseRemoved,
    };

    private VideoIntegrationConfig _config;
    private string _bearerToken;
    private System.DateTime _tokenExpiresAt;
    private string _apiBase;
    private string _closedAlarmStateId;
    private Timer _tokenRefreshTimer;
    private CancellationTokenSource _pollCts;
    // Consecutive alarm-poll failure count. The poll treats network errors,
    // 401s, and server faults all the same: increment the counter and fall
    // through. Reset to 0 by a successful response. Log noise is suppressed
    // after AlarmPollFailureSuppressionThreshold consecutive failures, at which
    // point the integration disconnects via DisconnectInternalAsync and raises
    // ConnectionLost.
    private int _alarmPollConsecutiveFailures;
    private const int AlarmPollFailureSuppressionThreshold = 5;
    // Separate HttpClient for the lightweight connectivity check at Connect()
    // time. A short dedicated timeout ensures DNS failures and TCP SYN-drops both
    // surface as exceptions within ~5 s rather than hanging.
    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        // Each client gets its own handler, so the three clients share no connection pool.
        var h = new HttpClient(new HttpClientHandler())
        { Timeout = timeout };
        return h;
    }

    private readonly HttpClient _connectHttp = CreateHttpClient(TimeSpan.FromSeconds(5));
    private readonly HttpClient _http = CreateHttpClient(TimeSpan.FromSeconds(15));
    // Dedicated alarm-polling client with a short 5s timeout. Separate from
    // _http so a hung Milestone delays either call but never starves the
    // other.
    private readonly HttpClient _pollHttp = CreateHttpClient(TimeSpan.FromSeconds(5));
    // Tracks alarm IDs we have already reported — prevents duplicate events on repeated polls.
    // Maps alarmId -> cameraId so we can find the cameraId back on disappear.
    private readonly Dictionary<string, string> _seenAlarmIds = new();
    private readonly object _seenAlarmLock = new();

    // Track last known online/offline state per camera to avoid firing duplicate events on each health poll
    private readonly Dictionary<string, bool> _cameraOnlineState = new();
    private readonly object _cameraOnlineLock = new();

    public MilestoneVideoIntegration(ILogger<MilestoneVideoIntegration> logger)
    {
        _logger = logger;
    }

    // ── Connect / Disconnect ──────────────────────────────────────────────────

    protected override async Task<bool> ConnectInternalAsync(VideoIntegrationConfig config)
    {
        // Tears down any previous poll loop and refresh timer, so a reconnect without a disconnect
        // does not leave two loops running. Replacing _pollCts also makes a pending threshold
        // cleanup in CheckAlarmPollFailureThreshold see a different CTS and drop itself.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;

        _tokenRefreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _tokenRefreshTimer?.Dispose();
        _tokenRefreshTimer = null;

        _config = config;

        // Normalize — insert http:// if scheme is missing
        var normalized = NormalizeServerUrl(config.ServerUrl);
        // Token refreshes post to _config.ServerUrl, so the normalized form stored here is what
        // they use.
        _config.ServerUrl = normalized;

        _apiBase = normalized + "/API/rest/v1";

        // Use _connectHttp (5-second timeout) so that an unreachable server
        // fails fast instead of waiting for the full 15-second _http timeout.
        var result = await FetchTokenAsync(config, _connectHttp);
        if (result == null)
        {
            // FetchTokenAsync already logged the specific error (HTTP status or 
            // exception).
            if (!config.ServerUrl.StartsWith("http://0.0.0.0"))
            {
                _logger.LogWarning("MilestoneVideoIntegration: authentication failed for {ServerUrl}", config.ServerUrl);
            }
            return false;
        }
        _bearerToken = result;
        // The expiry is a local estimate, not read from the token response. It is handed to
        // callers as StreamInfo.ExpiresAt.
        _tokenExpiresAt = DateTime.UtcNow.AddMinutes(50);

        // Resolve the Closed alarm state GUID once at connect time so CloseAlarmAsync
        // can use it without a per-alarm lookup.
        var closedStateId = await GetAlarmStateIdAsync(11); // 11 = Closed
        _closedAlarmStateId = closedStateId;

        // A null state ID does not fail the connect. Only CloseAlarmAsync depends on it, and it
        // then returns without closing anything.
        if (_closedAlarmStateId == null)
        {
            _logger.LogWarning(
                "MilestoneVideoIntegration: could not resolve Closed alarm state GUID — CloseAlarmAsync will not work");
        }

        StartTokenRefreshTimer();
        StartAlarmPolling();
        StartCameraHealthPolling();

        _logger.LogWarning("MilestoneVideoIntegration: connected to {ServerUrl} — apiBase={ApiBase}", config.ServerUrl, _apiBase);
        return true;
    }

    protected override Task DisconnectInternalAsync()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;

        _tokenRefreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _tokenRefreshTimer?.Dispose();
        _tokenRefreshTimer = null;

        _bearerToken = null;
        _closedAlarmStateId = null;
        _alarmPollConsecutiveFailures = 0;

        lock (_seenAlarmLock) _seenAlarmIds.Clear();
        lock (_cameraOnlineLock) _cameraOnlineState.Clear();

        _logger.LogInformation("MilestoneVideoIntegration: disconnected");
        return Task.CompletedTask;
    }

    // ── Stream info ───────────────────────────────────────────────────────────

    public override Task<StreamInfo> GetStreamInfoAsync(string cameraId, string streamId = null)
    {
        // Returns null when disconnected or without a token. The token is copied at call time, so
        // a caller holding this StreamInfo keeps the old token after a refresh until it calls
        // again.
        if (!IsConnected || string.IsNullOrEmpty(_bearerToken))
        {
            return Task.FromResult<StreamInfo>(null);
        }

        return Task.FromResult(new StreamInfo
        {
            Provider = "Milestone",
            SignalingBaseUrl = _apiBase,
            BearerToken = _bearerToken,
            DeviceId = cameraId,
            ExpiresAt = _tokenExpiresAt
        });
    }

    // ── Camera discovery ──────────────────────────────────────────────────────

    public override async Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync()
    {
        // Without a token this returns an empty list rather than throwing; failures past this
        // point throw.
        if (string.IsNullOrEmpty(_bearerToken))
        {
            return Array.Empty<CameraDiscoveryResult>();
        }

        try
        {
            // includeChildren=streams,settings inlines per-camera stream refs and recording settings,
            // so the wizard can pick a stream by display name and query recording status per stream
            // without a second pass.
            var req = new HttpRequestMessage(HttpMethod.Get,
                _apiBase + "/cameras?includeChildren=streams,settings");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "MilestoneVideoIntegration: GET cameras failed {Status}",
                    response.StatusCode);
                throw new InvalidOperationException(
                    $"Camera discovery failed: {response.StatusCode}");
            }

            var content = await response.Content.ReadAsStringAsync();

            var list = JsonSerializer.Deserialize<MilestoneCameraList>(
                content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            var results = new List<CameraDiscoveryResult>();
            foreach (var cam in list?.Array ?? new List<MilestoneCamera>())
            {
                // Cameras without an Id are dropped, so the name fallback below always ends on a
                // non-empty value.
                if (string.IsNullOrEmpty(cam.Id)) continue;

                // Build a lookup of streamReferenceId → (resolution, fps) from the
                // co-inlined settings collection. If settings are absent, the table
                // stays empty and downstream binding falls back to unknown.
                var settingsByStream = new Dictionary<string, (string Resolution, double Fps)>(StringComparer.OrdinalIgnoreCase);
                foreach (var settingsGroup in cam.Settings ?? new List<MilestoneCameraSettings>())
                {
                    foreach (var s in settingsGroup.Stream ?? new List<MilestoneSettingsStream>())
                    {
                        if (string.IsNullOrEmpty(s.StreamReferenceId)) continue;
                        // Indexer assignment, so a duplicate streamReferenceId keeps the last
                        // settings entry. Keys match case-insensitively.
                        settingsByStream[s.StreamReferenceId] = (s.Resolution, s.FPS);
                    }
                }

                // Flatten Milestone's double-nested streams[].stream[] into a flat list.
                var flatStreams = new List<quadavan.Services.Video.Models.CameraStreamProfile>();
                foreach (var group in cam.Streams ?? new List<MilestoneCameraStreamGroup>())
                {
                    foreach (var s in group.Stream ?? new List<MilestoneStreamEntry>())
                    {
                        if (string.IsNullOrEmpty(s.StreamReferenceId)) continue;
                        // On a miss, sp stays default: Resolution is null and Fps is 0.
                        settingsByStream.TryGetValue(s.StreamReferenceId, out var sp);
                        flatStreams.Add(new quadavan.Services.Video.Models.CameraStreamProfile
                        {
                            StreamReferenceId = s.StreamReferenceId,
                            DisplayName = s.DisplayName ?? s.Name,
                            Resolution = sp.Resolution,
                            Fps = sp.Fps,
                            LiveDefault = s.LiveDefault,
                            DefaultPlayback = s.DefaultPlayback,
                            LiveMode = s.LiveMode
                        });
                    }
                }

                results.Add(new CameraDiscoveryResult
                {
                    Id = cam.Id,
                    Name = cam.DisplayName ?? cam.Name ?? cam.Id,
                    Streams = flatStreams
                });
            }

            return results;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MilestoneVideoIntegration: DiscoverCamerasAsync failed — {Error}", ex.Message);
            throw new InvalidOperationException($"Camera discovery failed: {ex.Message}", ex);
        }
    }

    // ── Close alarm ───────────────────────────────────────────────────────────

    public override async Task CloseAlarmAsync(string cameraId)
    {
        if (string.IsNullOrEmpty(_bearerToken)) return;
        try
        {
            var closedStateId = _closedAlarmStateId;
            if (closedStateId == null)
            {
                _logger.LogWarning("MilestoneVideoIntegration: Closed alarm state GUID not available, cannot close alarm");
                return;
            }

            // Re-reads the active alarms from the server instead of using _seenAlarmIds, so alarms
            // that no poll has seen yet are closed too. A fetch failure yields an empty list and
            // closes nothing. Each closed alarm leaves the active-state filter, so the next poll
            // raises AlarmClosed for those it had already reported.
            var alarms = await GetAlarmsAsync(new[] { 1, 4, 9 });
            foreach (var alarm in alarms)
            {
                if (!string.Equals(alarm.CameraId, cameraId, StringComparison.OrdinalIgnoreCase)) continue;

                var patchMap = new Dictionary<string, object>
                {
                    ["comment"]            = null,
                    ["state"]              = closedStateId,
                    ["assignedTo.displayName"] = null,
                    ["reasonForClosing"]   = null
                };

                var request = new HttpRequestMessage(HttpMethod.Patch,
                    _apiBase + "/alarms/" + alarm.Id);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(patchMap),
                    Encoding.UTF8,
                    "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);

                var response = await _http.SendAsync(request);
                // A failed PATCH is logged and the loop moves on to the next alarm. An exception
                // instead ends the loop and leaves the remaining alarms open.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "MilestoneVideoIntegration: CloseAlarm PATCH failed {Status} for alarm {Id}",
                        response.StatusCode, alarm.Id);
                }
                else
                {
                    _logger.LogDebug(
                        "MilestoneVideoIntegration: closed alarm {Id} for camera {CameraId}",
                        alarm.Id, cameraId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MilestoneVideoIntegration: CloseAlarmAsync failed for camera {CameraId}", cameraId);
        }
    }

    /// <summary>
    /// Returns the Id of the first state whose Level matches. Returns null when there is no token,
    /// the status is non-success, nothing matches, or an exception occurs. The query asks for
    /// size=100, so a level not among the returned states also yields null.
    /// </summary>
    private async Task<string> GetAlarmStateIdAsync(int level)
    {
        var token = _bearerToken;
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _apiBase + "/alarmStates?size=100");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsStringAsync();

            var list = JsonSerializer.Deserialize<MilestoneAlarmStateList>(
                content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            return list?.Array?.FirstOrDefault(s => s.Level == level)?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MilestoneVideoIntegration: GetAlarmStateIdAsync failed");
            return null;
        }
    }

    // ── Test helpers ──────────────────────────────────────────────────────────

    public void SimulateAlarm(string cameraId, string cameraName = "Test Camera")
    {
        // Simulated events bypass _seenAlarmIds, so polling never pairs them with an AlarmClosed.
        RaiseEvent(new VideoSystemEvent
        {
            Type = VideoEventType.AlarmTriggered,
            CameraId = cameraId,
            CameraName = cameraName,
            Timestamp = DateTime.UtcNow,
            Description = "Simulated Milestone alarm"
        });
    }

    public void SimulateCameraOffline(string cameraId)
    {
        RaiseEvent(new VideoSystemEvent
        {
            Type = VideoEventType.CameraOffline,
            CameraId = cameraId,
            Timestamp = DateTime.UtcNow
        });
    }

    public void SimulateCameraOnline(string cameraId)
    {
        RaiseEvent(new VideoSystemEvent
        {
            Type = VideoEventType.CameraOnline,
            CameraId = cameraId,
            Timestamp = DateTime.UtcNow
        });
    }

    // ── URL normalization ────────────────────────────────────────────────────

    private static string NormalizeServerUrl(string url)
    {
        url = url?.Trim().TrimEnd('/') ?? string.Empty;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
         && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;
        return url;
    }

    // ── Alarm polling ─────────────────────────────────────────────────────────

    private void StartAlarmPolling()
    {
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;

        _ = Task.Run(async () =>
        {
            _logger.LogDebug("MilestoneVideoIntegration: alarm polling started");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Exceptions that GetAlarmsAsync does not absorb, such as a JSON parse error,
                    // land in the catch below and are logged on every cycle with no suppression.
                    await PollAlarmsAsync();
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "MilestoneVideoIntegration: alarm poll error");
                }

                // Task.Delay with the token throws OperationCanceledException once _pollCts is
                // cancelled, which ends the loop. The catch filter above lets exceptions thrown
                // after cancellation escape for the same reason. The pause starts after each poll
                // completes, so a cycle is 5 s plus the poll's own duration.
                await Task.Delay(AlarmPollIntervalMs, token).ConfigureAwait(false);
            }
        }, token);
    }

    private async Task PollAlarmsAsync()
    {
        // Read current alarms in states Unassigned (1), Assigned (4), In Progress (9).
        var current = await GetAlarmsAsync(new[] { 1, 4, 9 });

        // A failed poll yields an empty list; skip it so active alarms are not
        // reported as closed.
        if (_alarmPollConsecutiveFailures > 0) return;

        // _seenAlarmIds starts empty after a connect and is cleared on disconnect, so the first
        // successful poll reports every already-open alarm as AlarmTriggered.
        var currentIds = new HashSet<string>();
        var newAlarms = new List<VideoSystemEvent>();
        var disappeared = new List<(string alarmId, string cameraId)>();

        lock (_seenAlarmLock)
        {
            foreach (var a in current)
            {
                currentIds.Add(a.Id);
                // TryAdd succeeds only the first time an Id is seen, so an alarm raises
                // AlarmTriggered once however many polls return it. The camera ID is stored so the
                // later AlarmClosed event can carry it.
                if (_seenAlarmIds.TryAdd(a.Id, a.CameraId))
                {
                    newAlarms.Add(new VideoSystemEvent
                    {
                        Type = VideoEventType.AlarmTriggered,
                        CameraId = a.CameraId,
                        CameraName = a.Name,
                        Timestamp = a.Timestamp,
                        Description = a.Message
                    });
                }
            }

            // Detect alarms that moved to Closed (left the active-state filter).
            // Events are raised after the lock is released so subscribers can
            // safely re-enter.
            foreach (var kv in _seenAlarmIds)
            {
                if (!currentIds.Contains(kv.Key))
                {
                    disappeared.Add((kv.Key, kv.Value));
                }
            }

            foreach (var (alarmId, _) in disappeared)
            {
                _seenAlarmIds.Remove(alarmId);
            }
        }

        // All AlarmTriggered events of a poll are raised before its AlarmClosed events.
        foreach (var ev in newAlarms)
            RaiseEvent(ev);

        foreach (var (_, cameraId) in disappeared)
        {
            // The timestamp is the local detection time, not the server's close time, so it lags
            // the real close by up to one poll cycle.
            RaiseEvent(new VideoSystemEvent
            {
                Type = VideoEventType.AlarmClosed,
                CameraId = cameraId,
                Timestamp = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Shared by PollAlarmsAsync and CloseAlarmAsync, so failures and successes from either caller
    /// move the same consecutive-failure counter, and either can trigger the disconnect. Returns an
    /// empty list on any failure. It also returns an empty list when no token is held, and that
    /// case does not count as a failure.
    /// </summary>
    private async Task<List<MilestoneAlarm>> GetAlarmsAsync(int[] stateLevels)
    {
        var token = _bearerToken;
        if (string.IsNullOrEmpty(token))
        {
            return new List<MilestoneAlarm>();
        }

        var levels = string.Join(",", stateLevels);
        // Use _pollHttp (5-second timeout) rather than _http (15-second timeout).
        // The poll interval is 5 seconds, so a 15-second timeout would allow a
        // single hung request to stall the polling loop for 15 seconds.
        // A 5-second timeout keeps the loop responsive so sustained failures
        // are detected quickly.
        var req = new HttpRequestMessage(HttpMethod.Get,
            _apiBase + "/alarms?state.level=oneOf:(" + levels + ")");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Wrap network errors (DNS failure on a disconnected NIC, connection
        // refused on a restarted Milestone, etc.) so the surrounding poll
        // loop sees a clean failure shape: increment the suppression counter
        // and bail. Without this try, HttpRequestException escapes to the
        // loop's catch and counts as a "real" error rather than a transient
        // connectivity blip.
        HttpResponseMessage response;
        try
        {
            response = await _pollHttp.SendAsync(req);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                 || ex is TaskCanceledException
                                 || ex is OperationCanceledException)
        {
            _alarmPollConsecutiveFailures++;
            if (_alarmPollConsecutiveFailures <= AlarmPollFailureSuppressionThreshold)
            {
                _logger.LogWarning(
                    "MilestoneVideoIntegration: GET alarms network error ({Error})", ex.Message);
            }
            CheckAlarmPollFailureThreshold();
            return new List<MilestoneAlarm>();
        }

        if (!response.IsSuccessStatusCode)
        {
            _alarmPollConsecutiveFailures++;
            if (_alarmPollConsecutiveFailures <= AlarmPollFailureSuppressionThreshold)
            {
                _logger.LogWarning(
                    "MilestoneVideoIntegration: GET alarms failed {Status} — URL: {Url}",
                    response.StatusCode, req.RequestUri);
            }
            CheckAlarmPollFailureThreshold();
            return new List<MilestoneAlarm>();
        }

        // Successful response — reset the failure counter so a transient
        // outage doesn't permanently latch the integration to "disconnected".
        _alarmPollConsecutiveFailures = 0;

        var content = await response.Content.ReadAsStringAsync();

        // The counter is already reset by the time the body is parsed. A body that fails to parse
        // therefore throws out to the caller and does not count toward the threshold.
        var list = JsonSerializer.Deserialize<MilestoneAlarmList>(
            content,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        return list?.Array ?? new List<MilestoneAlarm>();
    }

    // After N consecutive poll failures, treat the Milestone as gone:
    // DisconnectInternalAsync clears the state (cancels the poll CTS,
    // disables the token-refresh timer, drops _bearerToken) and then the
    // ConnectionLost event is raised.
    private void CheckAlarmPollFailureThreshold()
    {
        // Uses equality rather than >=, so the disconnect fires once per run of failures. With a
        // threshold of 5, the fifth consecutive failure triggers it and warnings stop after it.
        // DisconnectInternalAsync then resets the counter to 0. With 5 s timeouts and a 5 s pause
        // between polls, five failures take about 20 s when each fails at once and up to about 50
        // s when each times out.
        if (_alarmPollConsecutiveFailures == AlarmPollFailureSuppressionThreshold)
        {
            _logger.LogWarning(
                "MilestoneVideoIntegration: GET alarms has failed {Count} times in a row — treating as disconnected",
                AlarmPollFailureSuppressionThreshold);

            // Capture the _pollCts that's running this loop. If a reconnect
            // replaces _pollCts before the dispatched task below runs, an
            // unconditional DisconnectInternalAsync would tear down the
            // brand-new connection.
            var capturedCts = _pollCts;
            // The disconnect runs on another task rather than inline, so _pollCts is cancelled and
            // disposed outside the poll call still on the stack. Once it is cancelled, the loop's
            // Task.Delay throws and the loop ends.
            _ = Task.Run(async () =>
            {
                // Race-window guard. If _pollCts has been replaced since the
                // threshold fired, drop the cleanup so we don't kill a
                // connection that a parallel reconnect just established.
                if (capturedCts == null || capturedCts != _pollCts) return;
                await DisconnectInternalAsync();
                RaiseConnectionLost();
            });
        }
    }

    // ── Token management ──────────────────────────────────────────────────────

    // IDP/connect/token requires Content-Type: application/x-www-form-urlencoded.
    // FormUrlEncodedContent sets this header automatically.
    private async Task<string> FetchTokenAsync(VideoIntegrationConfig config,
        HttpClient http = null)
    {
        // Callers that pass no client use _http with its 15 s timeout; token refreshes take this
        // path.
        http ??= _http;
        var url = config.ServerUrl.TrimEnd('/') + "/IDP/connect/token";

        // Password grant. A null username or password is sent as an empty string rather than
        // omitted.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = config.Username ?? string.Empty,
            ["password"] = config.Password ?? string.Empty,
            ["client_id"] = "GrantValidatorClient"
        });

        try
        {
            var response = await http.PostAsync(url, form);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("MilestoneVideoIntegration: token request failed {Status}: {Error}",
                    response.StatusCode, error);
                return null;
            }

            var content = await response.Content.ReadAsStringAsync();

            var fr = JsonSerializer.Deserialize<TokenResponse>(
                content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Null on a non-success status, an exception, or a body without access_token. Every
            // caller treats null as failure.
            return fr?.AccessToken;
        }
        catch (Exception ex)
        {
            if (!config.ServerUrl.StartsWith("http://0.0.0.0"))
            {
                _logger.LogWarning(ex, "MilestoneVideoIntegration: token request exception for {ServerUrl}", config.ServerUrl);
            }
            return null;
        }
    }

    private void StartTokenRefreshTimer()
    {
        _tokenRefreshTimer?.Dispose();
        // One-shot timer (period Infinite). OnTokenRefreshTimer re-arms it only after its fetch
        // finishes, so refreshes never overlap, and a slow fetch pushes the next one back by its
        // duration.
        _tokenRefreshTimer = new Timer(OnTokenRefreshTimer, null, TokenRefreshIntervalMs, Timeout.Infinite);
    }

    private void OnTokenRefreshTimer(object state)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var newToken = await FetchTokenAsync(_config);
                if (newToken != null)
                {
                    _bearerToken = newToken;
                    _tokenExpiresAt = DateTime.UtcNow.AddMinutes(50);
                    _logger.LogDebug("MilestoneVideoIntegration: token refreshed");
                }
                else
                {
                    _logger.LogWarning(
                        "MilestoneVideoIntegration: token refresh failed — existing token may expire");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MilestoneVideoIntegration: token refresh exception");
            }
            finally
            {
                // Re-armed whether or not the fetch succeeded, so after a failed refresh the next
                // attempt comes one full interval (50 minutes) later. If a disconnect has nulled
                // the timer, the ?. skips the re-arm.
                try { _tokenRefreshTimer?.Change(TokenRefreshIntervalMs, Timeout.Infinite); }
                catch (ObjectDisposedException) { /* disconnected while refresh was in flight */ }
            }
        });
    }

    // ── Camera health polling ─────────────────────────────────────────────────

    private void StartCameraHealthPolling()
    {
        // Reads the _pollCts that StartAlarmPolling creates, so this must run after it; run first,
        // _pollCts is null and this throws. Both loops share one token, so cancelling _pollCts
        // stops alarm polling and camera health polling together.
        var token = _pollCts.Token;
        _ = Task.Run(() => RunCameraHealthWebSocketAsync(token), token);
    }

    /// <summary>
    /// Milestone system events carry the device in <c>source</c>, either as a
    /// bare guid or with a path prefix. Normalize to the bare guid by taking
    /// the trailing path segment.
    /// </summary>
    private static string ExtractCameraId(System.Text.Json.JsonElement element)
    {
        // Returns null when source is absent or empty. GetString throws InvalidOperationException
        // if source is a number, object or array.
        if (!element.TryGetProperty("source", out var srcEl)) return null;
        var source = srcEl.GetString();
        if (string.IsNullOrEmpty(source)) return null;
        // Take the trailing path segment so any of the known forms
        // resolves to the same guid; the consumer's lookup is then a
        // straight equality match.
        var lastSlash = source.LastIndexOf('/');
        // Example: "cameras/1234" and "1234" both yield "1234".
        return lastSlash < 0 ? source : source.Substring(lastSlash + 1);
    }

    private static async Task WsSendAsync(System.Net.WebSockets.ClientWebSocket ws, object message, CancellationToken ct)
    {
        // CamelCase naming, so PascalCase members of the message objects go out camelCased. Each
        // message is sent as one complete text frame.
        var json  = JsonSerializer.Serialize(message, _wsJsonOptions);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        await ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, ct);
    }

    private static async Task<JsonElement?> WsReceiveAsync(System.Net.WebSockets.ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[65536];
        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
        if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
        var raw  = System.Text.Encoding.UTF8.GetString(buf, 0, result.Count);
        // Disposing this JsonDocument would invalidate the RootElement returned below. A Close
        // frame returns null above instead.
        var doc  = JsonDocument.Parse(raw);
        return doc.RootElement;
    }

    private static readonly System.Text.Json.JsonSerializerOptions _wsJsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };
    #region Private types

    private class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }
    }

    private class MilestoneAlarmState
    {
        public string Id { get; set; }
        public int Level { get; set; }
        public string Name { get; set; }
    }

    private class MilestoneAlarmStateList
    {
        public List<MilestoneAlarmState> Array { get; set; }
    }

    private class MilestoneAlarm
    {
        public string Id { get; set; }
        public string CameraId { get; set; }
        public string Source { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Milestone emits the send timestamp under <c>time</c>.
        /// </summary>
        [JsonPropertyName("time")]
        public DateTime Timestamp { get; set; }

        public MilestoneAlarmState State { get; set; }
    }

    private class MilestoneAlarmList
    {
        public List<MilestoneAlarm> Array { get; set; }
    }

    private class MilestoneCamera
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Milestone /cameras?includeChildren=streams returns a nested shape:
        ///   cameras[].streams[]  →  outer reference group (e.g. "StreamProfiles")
        ///   cameras[].streams[].stream[]  →  actual streams with streamReferenceId
        /// </summary>
        public List<MilestoneCameraStreamGroup> Streams { get; set; }

        /// <summary>
        /// Co-inlined alongside `streams` via ?includeChildren=streams,settings.
        /// Same double-nested shape: settings[].stream[] — each entry carries
        /// streamReferenceId so the wizard can join metadata back to the right stream.
        /// </summary>
        public List<MilestoneCameraSettings> Settings { get; set; }
    }

    private class MilestoneCameraList
    {
        public List<MilestoneCamera> Array { get; set; }
    }

    private class MilestoneCameraStreamGroup
    {
        public List<MilestoneStreamEntry> Stream { get; set; }
    }

    private class MilestoneStreamEntry
    {
        public string StreamReferenceId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool LiveDefault { get; set; }
        public bool DefaultPlayback { get; set; }
        public string LiveMode { get; set; }
    }

    private class MilestoneCameraSettings
    {
        public List<MilestoneSettingsStream> Stream { get; set; }
    }

    private class MilestoneSettingsStream
    {
        public string StreamReferenceId { get; set; }
        public string Resolution { get; set; }

        // Milestone emits FPS as a string ("30") in some builds and a number
        // in others. Custom converter coerces both to double.
        [JsonPropertyName("FPS")]
        [JsonConverter(typeof(DoubleFromStringOrNumberConverter))]
        public double FPS { get; set; }
    }

    private class DoubleFromStringOrNumberConverter : System.Text.Json.Serialization.JsonConverter<double>
    {
        public override double Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                var s = reader.GetString();
                // Invariant culture, so "29.97" parses the same on any server locale.
                // NumberStyles.Any also accepts forms like "1,000" (1000). An unparsable string, a
                // null, or any other token type becomes 0.
                return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            }
            if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
            {
                return reader.GetDouble();
            }
            return 0;
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, double value, System.Text.Json.JsonSerializerOptions options)
        {
            // Always writes a number, even for values that were read from strings.
            writer.WriteNumberValue(value);
        }
    }
    #endregion
    public void Dispose()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;

        _tokenRefreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _tokenRefreshTimer?.Dispose();
        _tokenRefreshTimer = null;

        // After this the HttpClients throw ObjectDisposedException on use, so the instance cannot
        // connect again.
        _connectHttp.Dispose();
        _http.Dispose();
        _pollHttp.Dispose();
    }
}
