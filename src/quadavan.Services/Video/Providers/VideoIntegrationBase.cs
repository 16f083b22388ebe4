/*
 * Supplies the shared connect, disconnect, enable/disable and reconnect handling for video
 * integrations, and leaves the actual session work to ConnectInternalAsync and
 * DisconnectInternalAsync in derived providers. ConnectAsync stores the config, marks the provider
 * enabled and arms a one-shot timer. On each tick the timer checks IsConnected, _enabled and
 * _config; if a reconnect is due, it runs a teardown-then-login under _connectLock on the thread
 * pool and then re-arms itself. UpdateConfigAsync and DisableAsync take the same lock, so their
 * internal disconnect and connect calls do not overlap with a reconnect attempt. Derived providers
 * report a lost session through RaiseConnectionLost, and the next tick picks it up.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Services.Video.Models;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Video.Providers
{
    /// <summary>
    /// Abstract base for all IVideoIntegration implementations.
    /// Handles the generic reconnect timer:
    /// every 10 s, if IsConnected is false the provider attempts to reconnect.
    /// </summary>
    public abstract class VideoIntegrationBase : IVideoIntegration
    {
        /// <summary>
        /// Due time in milliseconds for the next reconnect check. The timer is re-armed as one-shot
        /// after each tick's work instead of being given a period.
        /// </summary>
        private const int ReconnectInterval = 10_000;

        /// <summary>
        /// Null until the first ConnectAsync. DisconnectAsync disposes it and sets it back to null,
        /// and the reconnect task checks for that so a tick racing a disconnect does not log in
        /// again.
        /// </summary>
        private Timer? _reconnectTimer;
        /// <summary>
        /// Last config passed to ConnectAsync or UpdateConfigAsync. Reconnect ticks reuse it, and
        /// it stays set after DisableAsync or DisconnectAsync.
        /// </summary>
        private VideoIntegrationConfig? _config;
        /// <summary>
        /// Single-holder lock around the internal disconnect/connect pairs in UpdateConfigAsync,
        /// DisconnectUnderLockAsync and the reconnect task.
        /// </summary>
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);

        // ── IVideoIntegration ──

        public abstract string ProviderName { get; }

        public bool IsConnected { get; protected set; }

        public event EventHandler<VideoSystemEvent>? EventReceived;

        public event EventHandler? ReconnectAttempted;

        public event EventHandler<bool>? ConnectionStateChanged;

        public event EventHandler<bool>? EnabledStateChanged;

        // ── Public ──

        /// <summary>
        /// Saves the new config and, while enabled, disconnects/reconnects the provider so it uses
        /// the updated connection settings (e.g. ApiGatewayUrl).
        /// Re-arms the reconnect timer if it exists.
        /// </summary>
        public async Task UpdateConfigAsync(VideoIntegrationConfig config, bool fireConnectionEvent)
        {
            // Stored before the enabled check, so the new config is kept even while disabled.
            _config = config;
            await _connectLock.WaitAsync();
            try
            {
                // When disabled, the method returns here without reconnecting, raising
                // ConnectionStateChanged or re-arming the timer.
                if (!_enabled)
                    return;
                // The old session is torn down first, so the connection built from the new config
                // replaces it rather than running alongside it.
                await DisconnectInternalAsync();
                IsConnected = await ConnectInternalAsync(config);
            }
            finally
            {
                _connectLock.Release();
            }
            if (fireConnectionEvent)
                ConnectionStateChanged?.Invoke(this, IsConnected);
            // Pushes the next reconnect check a full interval out from now.
            _reconnectTimer?.Change(ReconnectInterval, Timeout.Infinite);
        }

        public async Task<bool> ConnectAsync(VideoIntegrationConfig config)
        {
            _config = config;
            // Setting _enabled back to true means a ConnectAsync after DisableAsync resumes
            // reconnect ticks.
            _enabled = true;
            var connected = await ConnectInternalAsync(config);
            IsConnected = connected;
            // Fires with the result whether or not the login succeeded.
            ConnectionStateChanged?.Invoke(this, connected);

            // Start (or restart) the reconnect timer
            if (_reconnectTimer == null)
                _reconnectTimer = new Timer(OnReconnectTimer, null, ReconnectInterval, Timeout.Infinite);
            else
                _reconnectTimer.Change(ReconnectInterval, Timeout.Infinite);


            // A false result still leaves the timer armed, so the provider keeps retrying every
            // interval.
            return connected;
        }

        public async Task DisableAsync()
        {
            // Cleared before disconnecting, so any tick running during or after the teardown skips
            // its login. The timer itself keeps ticking and re-arming.
            _enabled = false;
            await DisconnectUnderLockAsync();
            EnabledStateChanged?.Invoke(this, false);
        }

        public Task EnableAsync(VideoIntegrationConfig config)
        {
            // Raised before the connection attempt. ConnectAsync then re-enables, connects and
            // arms the timer.
            EnabledStateChanged?.Invoke(this, true);
            return ConnectAsync(config);
        }

        public async Task DisconnectAsync()
        {
            // Stops and drops the timer before taking the lock, so no further ticks are scheduled.
            // Unlike DisableAsync, this leaves _enabled unchanged and raises no event.
            _reconnectTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;

            await DisconnectUnderLockAsync();
        }

        private async Task DisconnectUnderLockAsync()
        {
            await _connectLock.WaitAsync();
            try
            {
                await DisconnectInternalAsync();
                // Cleared after the provider's own teardown, still under the lock. No
                // ConnectionStateChanged is raised on this path.
                IsConnected = false;
            }
            finally
            {
                _connectLock.Release();
            }
        }

        // ── Protected helpers ──

        protected void RaiseEvent(VideoSystemEvent evt)
        {
            // Handlers run synchronously on the caller's thread before RaiseEvent returns.
            EventReceived?.Invoke(this, evt);
        }

        /// <summary>
        /// Called by derived providers when the connection to the VMS is lost.
        /// Sets IsConnected = false so the next reconnect timer tick attempts to reconnect.
        /// </summary>
        protected void RaiseConnectionLost()
        {
            // Does not reconnect by itself. The next timer tick sees IsConnected false and starts
            // the retry.
            IsConnected = false;
            ConnectionStateChanged?.Invoke(this, false);
        }

        // ── Reconnect logic ──

        private bool _enabled = true;

        private void OnReconnectTimer(object? state)
        {
            // Cheap filter outside the lock. The same conditions, plus a non-null timer, are
            // checked again inside the lock because a connect, disable or disconnect may have run
            // in between.
            if (!IsConnected && _enabled && _config != null)
            {
                // Raised synchronously on the timer thread before the background attempt starts,
                // whatever that attempt's outcome.
                ReconnectAttempted?.Invoke(this, EventArgs.Empty);
                // The task is discarded. The outer finally re-arms the timer even if the attempt
                // throws.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await _connectLock.WaitAsync();
                        try
                        {
                            if (!IsConnected && _enabled && _reconnectTimer != null && _config != null)
                            {
                                // Tear down any dead session from the prior attempt before
                                // re-logging in.
                                await DisconnectInternalAsync();
                                IsConnected = await ConnectInternalAsync(_config);
                                ConnectionStateChanged?.Invoke(this, IsConnected);
                            }
                        }
                        finally
                        {
                            _connectLock.Release();
                        }
                    }
                    finally
                    {
                        // If DisconnectAsync nulled the timer meanwhile, this does nothing and the
                        // ticks stop.
                        _reconnectTimer?.Change(ReconnectInterval, Timeout.Infinite);
                    }
                });
            }
            else
            {
                // Connected or disabled — check again after the next interval
                _reconnectTimer?.Change(ReconnectInterval, Timeout.Infinite);
            }
        }

        // ── Abstract members ──

        protected abstract Task<bool> ConnectInternalAsync(VideoIntegrationConfig config);
        /// <summary>
        /// Also called before each reconnect and config change when no live session may exist, so
        /// implementations are invoked in the not-connected state too.
        /// </summary>
        protected abstract Task DisconnectInternalAsync();

        /// <summary>
        /// These provider queries are passed straight to the derived class. The base class does not
        /// check IsConnected for them.
        /// </summary>
        public abstract Task<StreamInfo?> GetStreamInfoAsync(string cameraId, string? streamId = null);
        public abstract Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync();
        public abstract Task CloseAlarmAsync(string cameraId);
    }
}
