using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Services.Video.Models;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Video.Providers
{
    /// <summary>
    /// Abstraction over a video management system (VMS) integration.
    /// Implementations connect to a specific VMS (Milestone, Invix, etc.)
    /// and normalise its events into VideoSystemEvent for the rest of the system.
    /// </summary>
    public interface IVideoIntegration
    {
        /// <summary>Human-readable name of the VMS this provider connects to (e.g. "Milestone", "Invix").</summary>
        string ProviderName { get; }

        /// <summary>True when the provider has an active, healthy connection to the VMS.</summary>
        bool IsConnected { get; }

        /// <summary>Raised when a VMS event is received.</summary>
        event EventHandler<VideoSystemEvent> EventReceived;

        /// <summary>Raised when the provider attempts a reconnect after losing connection.</summary>
        event EventHandler ReconnectAttempted;

        /// <summary>Raised when the persistent VMS session transitions between connected and disconnected.</summary>
        event EventHandler<bool> ConnectionStateChanged;

        /// <summary>Raised when the integration is turned on or off by configuration.</summary>
        event EventHandler<bool> EnabledStateChanged;

        /// <summary>
        /// Opens a connection to the VMS using the supplied configuration.
        /// </summary>
        /// <returns>True if the connection was established successfully.</returns>
        Task<bool> ConnectAsync(VideoIntegrationConfig config);

        /// <summary>Closes the connection and releases resources.</summary>
        Task DisconnectAsync();

        /// <summary>Stops the reconnect loop while preserving persisted configuration.</summary>
        Task DisableAsync();

        /// <summary>Starts or updates a provider and restores the reconnect loop if the feature was disabled.</summary>
        Task EnableAsync(VideoIntegrationConfig config);

        /// <summary>
        /// Stores updated configuration and re-establishes the VMS session with it.
        /// Raises ConnectionStateChanged only when <paramref name="fireConnectionEvent"/> is true.
        /// </summary>
        Task UpdateConfigAsync(VideoIntegrationConfig config, bool fireConnectionEvent);

        /// <summary>Resolves the VMS-specific stream URI for the given camera.</summary>
        /// <param name="cameraId">VMS camera identifier.</param>
        /// <param name="streamId">Optional VMS stream identifier (e.g. Milestone stream profile name).</param>
        Task<StreamInfo?> GetStreamInfoAsync(string cameraId, string? streamId = null);

        /// <summary>Returns the list of cameras known to the connected VMS.</summary>
        Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync();

        /// <summary>Closes/acknowledges an alarm in the VMS (where supported).</summary>
        Task CloseAlarmAsync(string cameraId);
    }
}
