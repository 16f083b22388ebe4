/*
 * Runs as a queue-driven RPC service that connects to video management systems for each
 * VideoSystem device, but only while the VmsIntegration license module is active. That license is
 * checked at startup and then every 30 seconds. Registered providers live in _systems, and a
 * camera-identity index in _cameraToSystem routes stream and alarm calls to the provider that owns
 * the camera. Provider events are mapped to platform event codes and dispatched on background
 * tasks, and connection or enabled changes become status events for the VideoSystem device itself.
 * RunAsync must run before any integration starts, and Dispose stops the timer before
 * disconnecting every registered provider.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Video;
using quadavan.Services.Video.Models;
using quadavan.Services.Video.Providers;
using quadavan.Services.Video.Providers.Milestone;

namespace quadavan.Services;

/// <summary>
/// Two locks guard the two shared collections separately, and no code path holds both at once.
/// Every await happens outside a lock, because a lock cannot span an await.
/// </summary>
public class VideoService : LordavoRpcServiceBase, IVideoService
{
    private readonly ILogger<VideoService> _logger;
    private readonly ServiceSettings _serviceSettings;
    private readonly object _systemsLock = new();
    /// <summary>
    /// One entry per registered provider, guarded by _systemsLock. StartIntegrationsAsync and
    /// ConnectNewVideoIntegrationAsync both skip an id that is already present, which keeps
    /// DeviceId unique. A lookup that misses returns the default tuple, whose Provider is null,
    /// which is why every caller null-checks Provider.
    /// </summary>
    private readonly List<(IVideoIntegration Provider, int DeviceId, string DeviceUid)> _systems = new();
    private readonly object _cameraIndexLock = new();
    /// <summary>
    /// Guarded by _cameraIndexLock. Each camera identity maps to exactly one VideoSystem id, so a
    /// later refresh that lists the same identity overwrites the earlier owner.
    /// </summary>
    private Dictionary<string, int> _cameraToSystem = new(); // cameraId -> deviceId
    private readonly ILoggerFactory _loggerFactory;
    private VideoServiceMetrics _metrics;   // assigned in ctor from settings
    /// <summary>
    /// Makes a second RunAsync call return at once, so the queue listener and the timer are not
    /// started twice.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Last observed license state. The timer compares against it to act only on transitions, and
    /// ConnectNewVideoIntegrationAsync reads it instead of querying the license again.
    /// </summary>
    private bool _currentLicenseStatus;
    /// <summary>
    /// Used as a one-shot timer that is re-armed after each check finishes, so two license checks
    /// never run at the same time.
    /// </summary>
    private readonly System.Threading.Timer _checkLicenseTimer;
    private const int LicenseCheckInterval = 30000; // 30s

    public VideoService(
        ILogger<VideoService> logger,
        ILoggerFactory loggerFactory,
        IServiceResourceManager serviceResourceManager)
        : base("lordavo.VideoServiceQueue", "video.*")
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        // A null settings result falls back to defaults, so every later _serviceSettings read is
        // safe to dereference.
        _serviceSettings = serviceResourceManager.GetServiceSettings()
                           ?? new ServiceSettings();
        _metrics = new VideoServiceMetrics(logger, _serviceSettings.LogVideoServicePerformance);
        // Created disarmed: both Infinite values mean it never fires until RunAsync calls Change.
        _checkLicenseTimer = new System.Threading.Timer(OnLicenseTimer, null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }
    public override async Task RunAsync()
    {
        if (_started) return;
        _started = true;

        // The base listener starts before the license check, so queue messages can arrive while
        // integrations are still being started.
        await base.RunAsync(); // starts queue listener (lifecycle + video.* messages)

        _currentLicenseStatus = await IsLicensed();

        if (_currentLicenseStatus)
            await StartIntegrationsAsync();
        else
            _logger.LogInformation("VideoService: ModIntegrationsSupport not licensed — video integrations will not start");

        // Due time 30000 ms with an Infinite period, so the timer fires once. OnLicenseTimer
        // re-arms it in its finally block.
        _checkLicenseTimer.Change(LicenseCheckInterval, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Async void timer callback, so every exception is caught here rather than escaping to the
    /// thread pool. Re-arming in finally schedules the next check only after this one completes. A
    /// check that takes 5 s therefore starts the next one roughly 35 s after this one began.
    /// </summary>
    private async void OnLicenseTimer(object? state)
    {
        try
        {
            var licensed = await IsLicensed();
            // Only a change of state starts or stops integrations. An unchanged result does
            // nothing, even if some integrations failed to connect earlier.
            if (licensed != _currentLicenseStatus)
            {
                _currentLicenseStatus = licensed;
                if (licensed)
                {
                    _logger.LogInformation("VideoService: license enabled — starting video integrations");
                    await StartIntegrationsAsync();
                }
                else
                {
                    _logger.LogInformation("VideoService: license removed — stopping video integrations");
                    await StopIntegrationsAsync();
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "VideoService: error checking license"); }
        finally { _checkLicenseTimer.Change(LicenseCheckInterval, System.Threading.Timeout.Infinite); }
    }

    /// <summary>
    /// Loads enabled, non-deleted VideoSystem devices with their configs. For each device not yet
    /// registered it parses the config, creates a provider, registers it, wires its events,
    /// refreshes its camera index and connects. A failure on one device only skips that device.
    /// </summary>
    private async Task StartIntegrationsAsync()
    {
        if (_serviceSettings.VideoSelfTest)
            await new VideoServiceSelfTest(_logger, _loggerFactory).RunAsync();

        // The context is created per call and disposed at the end of the method. That includes the
        // loop, because the using declaration covers the whole remaining scope.
        using var db = quadavanServiceDbContext.CreateDbContext();

        var swDbLoad = _metrics.StartDbLoad();
        var videoSystems = await db.Devices
            .Where(d => d.Type == DeviceType.VideoSystem && !d.IsDeleted && d.Enabled == true)
            .Include(d => d.DeviceConfigs)
            .ToListAsync();

        _metrics.RecordDbLoad(swDbLoad);
        _logger.LogInformation("VideoService: found {Count} VideoSystem device(s)", videoSystems.Count);

        foreach (var system in videoSystems)
        {
            lock (_systemsLock)
            {
                // Skips ids that are already registered, so a license re-enable after a partial
                // start does not create duplicate providers.
                if (_systems.Any(s => s.DeviceId == system.Id))
                    continue;
            }

            // Only the first DeviceConfig row is used. A missing or empty ConfigData skips the
            // device.
            var configData = system.DeviceConfigs?.FirstOrDefault()?.ConfigData;
            if (string.IsNullOrEmpty(configData))
            {
                _logger.LogWarning("VideoService: VideoSystem {Id} has no config data, skipping", system.Id);
                continue;
            }

            VideoIntegrationConfig config;
            try
            {
                // Property names match case-insensitively. Malformed JSON is caught below and
                // skips the device.
                config = JsonSerializer.Deserialize<VideoIntegrationConfig>(configData,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VideoService: failed to deserialize config for VideoSystem {Id}", system.Id);
                continue;
            }

            // CreateProvider matches the provider type case-insensitively, and a null type yields
            // null, so both unknown and missing types are skipped here.
            var provider = CreateProvider(config.ProviderType);
            if (provider is null)
            {
                _logger.LogWarning("VideoService: unknown provider type '{Type}' for VideoSystem {Id}",
                    config.ProviderType, system.Id);
                continue;
            }

            // The provider is registered before ConnectAsync, so it stays in _systems even if the
            // connection fails. DiscoverCamerasAsync then reports it as not connected rather than
            // not registered.
            lock (_systemsLock) { _systems.Add((provider, system.Id, system.DeviceUid)); }

            // Wire up event + reconnect callbacks
            provider.EventReceived          += OnEventReceived;
            provider.ReconnectAttempted     += (_, _) => _metrics.RecordReconnectAttempt();
            // Status dispatch is pushed to the thread pool so the provider's event-raising thread
            // is not held up by the event service call. The lambda captures the entity's tenant,
            // region, site and name as loaded here.
            provider.ConnectionStateChanged += (_, connected) => _ = Task.Run(() =>
                DispatchVideoSystemStatusAsync(system.Id, system.DeviceUid,
                    system.TenantId, system.RegionId, system.SiteId, system.Name,
                    connected ? EventCode.VmsOnline : EventCode.VmsOffline));
            provider.EnabledStateChanged    += (_, enabled) => _ = Task.Run(() =>
                DispatchVideoSystemStatusAsync(system.Id, system.DeviceUid,
                    system.TenantId, system.RegionId, system.SiteId, system.Name,
                    enabled ? EventCode.IntegrationEnabled : EventCode.IntegrationDisabled));

            // The index is filled before connecting, so camera events raised during or right after
            // connect can be routed.
            await RefreshCameraIndexAsync(system.Id);

            if (_serviceSettings.LogVideoService)
                _logger.LogInformation("VideoService: connecting to VideoSystem {Id} ({Name}) provider={Type}",
                    system.Id, system.Name, config.ProviderType);

            var swConnect = _metrics.StartConnect();
            var connected = await provider.ConnectAsync(config);
            // Connect time is recorded whether or not the connection succeeded.
            _metrics.RecordConnect(swConnect, config.ProviderType);
            if (!connected)
                _logger.LogWarning("VideoService: failed to connect VideoSystem {Id}", system.Id);
        }
    }

    private async Task StopIntegrationsAsync()
    {
        List<int> ids;
        // Ids are copied under the lock and disconnected outside it.
        // DisconnectVideoIntegrationAsync takes _systemsLock itself and awaits, so it cannot run
        // while the lock is held.
        lock (_systemsLock)
            ids = _systems.Select(s => s.DeviceId).ToList();

        foreach (var id in ids)
            await DisconnectVideoIntegrationAsync(id);
    }
    /// <summary>
    /// Returns null when FindProviderForCamera finds no suitable provider. That happens when the
    /// camera's indexed system is not connected, or when the camera is unindexed and no provider is
    /// connected at all.
    /// </summary>
    public async Task<StreamInfo?> GetStreamInfoAsync(string cameraId, string? streamId = null)
    {
        var provider = FindProviderForCamera(cameraId);
        if (provider is null)
            return null;

        var swStream = _metrics.StartStreamUrlRequest();
        var result = await provider.GetStreamInfoAsync(cameraId, streamId);
        _metrics.RecordStreamUrlRequest(swStream, cameraId);
        return result;
    }

    /// <summary>
    /// Returns a live camera list from the specified VideoSystem's VMS.
    /// Throws <see cref="InvalidOperationException"/> if the provider is not registered or not connected.
    /// </summary>
    public async Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync(int videoSystemDeviceId)
    {
        var provider = FindSystemProvider(videoSystemDeviceId);
        if (provider is null)
        {
            _logger.LogWarning("VideoService: DiscoverCamerasAsync — VideoSystem {Id} not registered", videoSystemDeviceId);
            throw new InvalidOperationException($"VideoSystem {videoSystemDeviceId} is not registered.");
        }
        // A registered provider that is not connected throws here rather than returning an empty
        // list, so callers can tell the two cases apart.
        if (!provider.IsConnected)
        {
            _logger.LogWarning("VideoService: DiscoverCamerasAsync — VideoSystem {Id} not connected", videoSystemDeviceId);
            throw new InvalidOperationException($"VideoSystem {videoSystemDeviceId} is not connected.");
        }
        return await provider.DiscoverCamerasAsync();
    }

    /// <summary>
    /// Cameras are non-deleted Video devices whose ParentId is this VideoSystem. The system's old
    /// entries are removed and the current identities re-added under one lock hold, so readers
    /// never see a half-updated index. For example, if cameras A and B were indexed and the
    /// database now lists only B, A's entry is dropped.
    /// </summary>
    public async Task RefreshCameraIndexAsync(int videoSystemDeviceId)
    {
        // Refresh the in-memory cameraId → deviceId index for a specific VideoSystem
        using var db = quadavanServiceDbContext.CreateDbContext();

        var cameraIds = await db.Devices
            .Where(d => d.Type == DeviceType.Video && !d.IsDeleted && d.ParentId == videoSystemDeviceId)
            .Select(d => d.Identity)
            .ToListAsync();

        lock (_cameraIndexLock)
        {
            // Remove stale entries for this system
            var stale = _cameraToSystem
                .Where(kv => kv.Value == videoSystemDeviceId)
                .Select(kv => kv.Key)
                .ToList();
            // Stale keys are collected into a list first, because a Dictionary cannot be modified
            // while it is being enumerated.
            foreach (var s in stale) _cameraToSystem.Remove(s);

            // Re-add live entries
            foreach (var cameraId in cameraIds.Where(i => !string.IsNullOrEmpty(i)))
                _cameraToSystem[cameraId] = videoSystemDeviceId;
        }

        // The logged count includes rows with empty identities, which were skipped above.
        if (_serviceSettings.LogVideoService)
            _logger.LogInformation("VideoService: camera index refreshed for VideoSystem {Id} — {Count} cameras",
                videoSystemDeviceId, cameraIds.Count);
    }
    public async Task CloseAlarmAsync(string alarmUid)
    {
        using var db = quadavanServiceDbContext.CreateDbContext();

        // The device number encoded in the alarm UID is used directly as the camera's device id.
        // The lookup then also requires that id to be a Video device.
        var deviceId = UidHelper.GetDeviceNumber(alarmUid);
        var camera = await db.Devices
            .FirstOrDefaultAsync(d => d.Id == deviceId && d.Type == DeviceType.Video);

        if (camera == null)
        {
            _logger.LogWarning("VideoService: CloseAlarmAsync — no VideoCamera found for alarmUid={AlarmUid}", alarmUid);
            return;
        }

        // Routing uses the camera's Identity, the same key stored in the index by
        // RefreshCameraIndexAsync.
        var provider = FindProviderForCamera(camera.Identity);
        if (provider == null)
        {
            _logger.LogWarning("VideoService: CloseAlarmAsync — no connected provider for camera {Identity}", camera.Identity);
            return;
        }

        // Provider failures are logged, not rethrown, so a failed close does not fail the queue
        // message handler.
        try
        {
            await provider.CloseAlarmAsync(camera.Identity);
            if (_serviceSettings.LogVideoService)
                _logger.LogInformation("VideoService: closed VMS alarm for camera {Identity}", camera.Identity);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VideoService: failed to close VMS alarm for camera {Identity}", camera.Identity);
        }
    }

    /// <summary>
    /// Each message is deserialized twice: first as IpcMsg&lt;object&gt;, only to read
    /// Header.MessageType, then again with the body type that message type needs. Unknown message
    /// types are ignored.
    /// </summary>
    protected override async Task<string> OnRpcMessageReceived(string routingKey, string qMessage)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);
            // A JSON null message returns an empty string, while every other path, including
            // errors, returns "Success".
            if (msg == null) return string.Empty;

            if (msg.Header.MessageType == IpcMessageType.AlarmClosed)
            {
                var alarmMsg = JsonSerializer.Deserialize<IpcMsg<string>>(qMessage);
                if (alarmMsg?.Body != null)
                    await CloseAlarmAsync(alarmMsg.Body);
            }
            else if (msg.Header.MessageType == IpcMessageType.DisconnectVideoSystem)
            {
                // A body that does not deserialize throws into the outer catch, which logs the
                // error.
                var typed = JsonSerializer.Deserialize<IpcMsg<int>>(qMessage)!;
                await DisconnectVideoIntegrationAsync(typed.Body);
            }
            else if (msg.Header.MessageType == IpcMessageType.DisableVideoSystem)
            {
                var typed = JsonSerializer.Deserialize<IpcMsg<int>>(qMessage)!;
                await DisableVideoIntegrationAsync(typed.Body);
            }
            else if (msg.Header.MessageType == IpcMessageType.EnableVideoSystem)
            {
                // Body contains DeviceId + Config
                var typed = JsonSerializer.Deserialize<IpcMsg<EnableVideoIntegrationMsg>>(qMessage);
                // The property pattern also matches only a non-null Body, so a missing payload is
                // silently ignored.
                if (typed?.Body is { } body)
                    await EnableVideoIntegrationAsync(body.DeviceId, body.Config);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the sender still gets "Success" back.
            _logger.LogError(ex, "VideoService: error processing queue message");
        }
        return "Success";
    }

    // -----------------------------------------------------------------------
    // Event mapping + dispatch
    // -----------------------------------------------------------------------

    private void OnEventReceived(object? sender, VideoSystemEvent evt)
    {
        // Runs on whatever thread the provider raises events on, so the database work is moved to
        // a background task.
        if (_serviceSettings.LogVideoService)
            _logger.LogInformation("VideoService: event received Type={Type} CameraId={CameraId}",
                evt.Type, evt.CameraId);

        // Event types with no platform code are counted as dropped and go no further.
        var eventCode = MapToEventCode(evt.Type);
        if (eventCode is null)
        {
            _metrics.RecordEventDropped();
            return;
        }

        _metrics.RecordEventReceivedNoTimer(evt.Timestamp);
        // Fire-and-forget. DispatchCameraEventAsync catches its own exceptions, so none are left
        // unobserved.
        _ = Task.Run(() => DispatchCameraEventAsync(evt, eventCode.Value));
    }

    /// <summary>
    /// Resolves the camera by matching the event's CameraId against a non-deleted Video device's
    /// Identity. It builds the event from that device's tenant, region, site and name, using the
    /// provider's timestamp as the occurrence time.
    /// </summary>
    private async Task DispatchCameraEventAsync(VideoSystemEvent evt, EventCode eventCode)
    {
        try
        {
            using var db = quadavanServiceDbContext.CreateDbContext();

            // Look up VideoCamera device by Identity (VMS camera GUID)
            var camera = await db.Devices
                .FirstOrDefaultAsync(d => d.Type == DeviceType.Video && d.Identity == evt.CameraId && !d.IsDeleted);

            // An event for a camera with no matching device is dropped and counted, not retried.
            if (camera is null)
            {
                _logger.LogWarning("VideoService: no VideoCamera found for camera ID '{CameraId}', dropping event", evt.CameraId);
                _metrics.RecordEventDropped();
                return;
            }

            if (_serviceSettings.LogVideoService)
                _logger.LogInformation("VideoService: dispatching history event {EventCode} for camera '{CameraId}'",
                    eventCode, evt.CameraId);

            var eventInfo = new EventCosInfo
            {
                DeviceUid   = camera.DeviceUid,
                TenantId    = camera.TenantId,
                RegionId    = camera.RegionId,
                SiteId      = camera.SiteId,
                EventCode   = eventCode,
                DeviceName  = camera.Name,
                OccurredTime = evt.Timestamp,
                EventInfoData = new EventInfoData
                {
                    OtherInfo = evt.Description
                }
            };

            // Only camera offline/online events are raised, always as Current (live) events.
            if (eventCode is EventCode.VmsOffline or EventCode.VmsOnline)
            {
                await EventServiceClient.RaiseEventAsync(eventInfo, (byte)EventFilterStatusType.Current);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VideoService: error dispatching history event for camera '{CameraId}'", evt.CameraId);
        }
    }

    /// <summary>
    /// Dispatch a live status event (VmsOffline / VmsOnline / IntegrationEnabled / IntegrationDisabled)
    /// for the VideoSystem device itself — not for a camera.
    /// Uses the VideoSystem's own DeviceUid.
    /// Status events are always written as <see cref="EventFilterStatusType.Current"/> so
    /// the live-events modal shows the latest state rather than historical logs.
    /// </summary>
    private async Task DispatchVideoSystemStatusAsync(int deviceId, string? deviceUid,
        int? tenantId, int? regionId, int? siteId, string name, EventCode eventCode)
    {
        // OccurredTime is the UTC time of dispatch, not a provider timestamp, because the
        // state-change callbacks carry only a bool.
        try
        {
            if (_serviceSettings.LogVideoService)
                _logger.LogInformation("VideoService: VideoSystem {Id} status → {EventCode}", deviceId, eventCode);

            var eventInfo = new EventCosInfo
            {
                DeviceUid    = deviceUid,
                TenantId     = tenantId,
                RegionId     = regionId,
                SiteId       = siteId,
                EventCode    = eventCode,
                DeviceName   = name,
                OccurredTime = DateTime.UtcNow,
            };
            await EventServiceClient.RaiseEventAsync(eventInfo, (byte)EventFilterStatusType.Current);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VideoService: error dispatching status event for VideoSystem {Id}", deviceId);
        }
    }

    /// <summary>
    /// Maps a provider-agnostic <see cref="VideoEventType"/> to the platform <see cref="EventCode"/>.
    /// Returns <c>null</c> for event types that have no platform equivalent.
    /// </summary>
    private static EventCode? MapToEventCode(VideoEventType type) => type switch
    {
        VideoEventType.AlarmTriggered    => EventCode.NormalAlarm,
        VideoEventType.AlarmAcknowledged => EventCode.NormalAlarmClr,
        VideoEventType.AlarmClosed       => EventCode.NormalAlarmClr,
        VideoEventType.CameraOffline  => EventCode.VmsOffline,
        VideoEventType.CameraOnline   => EventCode.VmsOnline,
        _                             => null
    };

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private IVideoIntegration? FindProviderForCamera(string cameraId)
    {
        // Try cached mapping first
        if (cameraId is not null)
        {
            // The default of 0 after a miss means "not indexed", so a VideoSystem with device id 0
            // could not be found through the index.
            int systemId;
            lock (_cameraIndexLock) _cameraToSystem.TryGetValue(cameraId, out systemId);

            // When the camera is indexed, this branch returns in every case. If its system is
            // missing or disconnected the result is null, and the search does not fall back to
            // other providers. For example, a camera mapped to system 5 while 5 is offline gets
            // null.
            if (systemId != 0)
            {
                // This wildcard fallback is reached only for a null cameraId or a camera absent
                // from the index. It picks the first connected provider in registration order.
                lock (_systemsLock)
                    return _systems.FirstOrDefault(s => s.DeviceId == systemId && s.Provider.IsConnected).Provider;
            }
        }

        // Fallback: first connected provider
        lock (_systemsLock)
            return _systems.FirstOrDefault(s => s.Provider.IsConnected).Provider;
    }

    /// <summary>Returns the provider registered for the given VideoSystem device ID, or null.</summary>
    private IVideoIntegration? FindSystemProvider(int videoSystemDeviceId)
    {
        // Unlike FindProviderForCamera, this ignores connection state, so callers check
        // IsConnected themselves where it matters.
        lock (_systemsLock)
            return _systems.FirstOrDefault(s => s.DeviceId == videoSystemDeviceId).Provider;
    }

    /// <summary>
    /// Licensed only when the VmsIntegration module's Value parses as an integer greater than zero.
    /// A missing license, a missing module, "0" or a non-numeric value all count as unlicensed.
    /// </summary>
    private static async Task<bool> IsLicensed()
    {
        var license = await ServiceDistributionClient.GetLordaVoLicense();
        if (license is null) return false;
        var vmsModule = license.Modules?.FirstOrDefault(x => x.ModuleType == ModuleType.VmsIntegration);
        return vmsModule is not null && int.TryParse(vmsModule.Value, out var d) && d > 0;
    }

    /// <summary>
    /// The null-conditional call turns a null providerType into a null switch input, which falls to
    /// the default arm and returns null.
    /// </summary>
    private IVideoIntegration? CreateProvider(string providerType) =>
        providerType?.ToLowerInvariant() switch
        {
            "milestone" => new MilestoneVideoIntegration(_loggerFactory.CreateLogger<MilestoneVideoIntegration>()),
            _           => null
        };

    /// <summary>
    /// Disabling leaves the provider registered and its camera index intact, so
    /// EnableVideoIntegrationAsync can later re-enable the same instance.
    /// </summary>
    public async Task DisableVideoIntegrationAsync(int videoSystemDeviceId)
    {
        IVideoIntegration? provider;
        lock (_systemsLock)
            provider = _systems.FirstOrDefault(s => s.DeviceId == videoSystemDeviceId).Provider;

        if (provider is null)
        {
            _logger.LogWarning("VideoService: DisableVideoSystemAsync — VideoSystem {Id} not found", videoSystemDeviceId);
            return;
        }

        await provider.DisableAsync();
        _logger.LogInformation("VideoService: disabled VideoSystem {Id}", videoSystemDeviceId);
    }

    /// <summary>
    /// Re-enables a registered provider with the given config. When none is registered, it takes
    /// the full new-connection path instead, which also applies the license, duplicate and database
    /// checks.
    /// </summary>
    public async Task EnableVideoIntegrationAsync(int videoSystemDeviceId, VideoIntegrationConfig config)
    {
        IVideoIntegration? provider;
        lock (_systemsLock)
            provider = _systems.FirstOrDefault(s => s.DeviceId == videoSystemDeviceId).Provider;

        // Not found → brand new or restarting fresh: connect as a new VideoSystem with a built device UID
        if (provider is null)
        {
            // The UID is built from the device type and id rather than read from the database, and
            // it becomes the DeviceUid on the status events for this system.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.VideoSystem, 0, videoSystemDeviceId);
            await ConnectNewVideoIntegrationAsync(videoSystemDeviceId, deviceUid, config);
            return;
        }

        _logger.LogInformation("VideoService: enabling VideoSystem {Id}", videoSystemDeviceId);
        await provider.EnableAsync(config);
    }

    /// <summary>
    /// Removes the provider from _systems and drops its camera index entries before disconnecting.
    /// Routing therefore stops at once, even if DisconnectAsync later throws.
    /// </summary>
    public async Task DisconnectVideoIntegrationAsync(int videoIntegrationDeviceId)
    {
        IVideoIntegration? provider;
        (IVideoIntegration Provider, int DeviceId, string DeviceUid) entry;
        lock (_systemsLock)
            entry = _systems.FirstOrDefault(s => s.DeviceId == videoIntegrationDeviceId);

        provider = entry.Provider;
        if (provider is null)
        {
            _logger.LogWarning("VideoService: DisconnectVideoIntegrationAsync — VideoIntegration {Id} not found", videoIntegrationDeviceId);
            return;
        }

        lock (_systemsLock) { _systems.RemoveAll(s => s.DeviceId == videoIntegrationDeviceId); }
        lock (_cameraIndexLock)
        {
            var stale = _cameraToSystem.Where(kv => kv.Value == videoIntegrationDeviceId).Select(kv => kv.Key).ToList();
            foreach (var s in stale) _cameraToSystem.Remove(s);
        }
        try
        {
            await provider.DisconnectAsync();
            (provider as IDisposable)?.Dispose();
            _logger.LogInformation("VideoService: disconnected and removed VideoIntegration {Id}", videoIntegrationDeviceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VideoService: error disconnecting VideoIntegration {Id}", videoIntegrationDeviceId);
        }
    }

    /// <summary>
    /// Registers and connects one VideoSystem after checking four things in order: the cached
    /// license flag, duplicate registration, a known provider type and a non-deleted device row.
    /// The provider object is created before the database check and is discarded if the device is
    /// missing.
    /// </summary>
    public async Task ConnectNewVideoIntegrationAsync(int videoSystemDeviceId, string deviceUid, VideoIntegrationConfig config)
    {
        // Verify license
        if (!_currentLicenseStatus)
        {
            _logger.LogWarning("VideoService: ConnectNewVideoSystemAsync — not licensed, ignoring");
            return;
        }

        lock (_systemsLock)
        {
            if (_systems.Any(s => s.DeviceId == videoSystemDeviceId))
            {
                _logger.LogWarning("VideoService: ConnectNewVideoSystemAsync — VideoSystem {Id} already registered", videoSystemDeviceId);
                return;
            }
        }

        var provider = CreateProvider(config.ProviderType);
        if (provider is null)
        {
            _logger.LogWarning("VideoService: ConnectNewVideoSystemAsync — unknown provider type '{Type}' for VideoSystem {Id}",
                config.ProviderType, videoSystemDeviceId);
            return;
        }

        using var db = quadavanServiceDbContext.CreateDbContext();
        var system = await db.Devices
            .Where(d => d.Id == videoSystemDeviceId && d.Type == DeviceType.VideoSystem && !d.IsDeleted)
            .FirstOrDefaultAsync();

        if (system is null)
        {
            _logger.LogWarning("VideoService: ConnectNewVideoSystemAsync — VideoSystem {Id} not found", videoSystemDeviceId);
            return;
        }

        // The caller's deviceUid is stored and used for status events, not the DeviceUid on the
        // loaded entity.
        lock (_systemsLock) { _systems.Add((provider, system.Id, deviceUid)); }

        // Wire up event + reconnect callbacks
            provider.EventReceived += OnEventReceived;
            provider.ReconnectAttempted     += (_, _) => _metrics.RecordReconnectAttempt();
        // Wiring matches StartIntegrationsAsync except that deviceUid comes from the parameter.
        // This path does not call RefreshCameraIndexAsync, so this system's cameras reach a
        // provider only through the fallback in FindProviderForCamera until an index refresh runs.
        provider.ConnectionStateChanged += (_, connected) => _ = Task.Run(() =>
            DispatchVideoSystemStatusAsync(system.Id, deviceUid,
                system.TenantId, system.RegionId, system.SiteId, system.Name,
                connected ? EventCode.VmsOnline : EventCode.VmsOffline));
        provider.EnabledStateChanged += (_, enabled) => _ = Task.Run(() =>
            DispatchVideoSystemStatusAsync(system.Id, deviceUid,
                system.TenantId, system.RegionId, system.SiteId, system.Name,
                enabled ? EventCode.IntegrationEnabled : EventCode.IntegrationDisabled));

        _logger.LogWarning("VideoService: connecting new VideoSystem {Id} ({Name}) provider={Type}",
            system.Id, system.Name, config.ProviderType);

        // The connect result is not inspected, and the provider stays registered whatever the
        // outcome.
        await provider.ConnectAsync(config);
    }

    /// <summary>
    /// Hands the new config to the already-registered provider, and fireConnectionEvent is passed
    /// through to it. An unregistered id is only logged, with no new connection made.
    /// </summary>
    public async Task ReconnectVideoIntegrationAsync(int videoSystemDeviceId, VideoIntegrationConfig config, bool fireConnectionEvent)
    {
        IVideoIntegration? provider;
        lock (_systemsLock)
            provider = _systems.FirstOrDefault(s => s.DeviceId == videoSystemDeviceId).Provider;

        if (provider is null)
        {
            _logger.LogWarning("VideoService: ReconnectVideoSystemAsync — VideoSystem {Id} not found", videoSystemDeviceId);
            return;
        }

        _logger.LogInformation("VideoService: reconnecting VideoSystem {Id} with updated config", videoSystemDeviceId);
        await provider.UpdateConfigAsync(config, fireConnectionEvent);
    }
    public void Dispose()
    {
        // The timer is disposed first so a license check cannot start integrations during
        // shutdown.
        _checkLicenseTimer.Dispose();
        List<IVideoIntegration> providers;
        lock (_systemsLock)
            providers = _systems.Select(s => s.Provider).ToList();

        foreach (var provider in providers)
        {
            // Each DisconnectAsync is waited on synchronously, and every exception is swallowed so
            // the remaining providers are still disconnected. _systems and the camera index are
            // left as they are.
            try { provider.DisconnectAsync().GetAwaiter().GetResult(); (provider as IDisposable)?.Dispose(); }
            catch { }
        }

        // Metrics are disposed last, after all provider work has finished.
        _metrics.Dispose();
    }
}
