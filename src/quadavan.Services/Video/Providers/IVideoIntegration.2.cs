/*
 * Defines the contract for one video system provider: connecting, updating the configuration,
 * disabling and enabling, looking up stream details, discovering cameras and closing alarms.
 * Events report incoming system events, reconnect attempts, and changes in the connection and
 * enabled state.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.Video.Models;

namespace quadavan.Services.Video.Providers;

public interface IVideoIntegration
{
    string ProviderName { get; }
    bool IsConnected { get; }
    
    Task<bool> ConnectAsync(VideoIntegrationConfig config);
    Task UpdateConfigAsync(VideoIntegrationConfig config, bool fireConnectionEvent);
    Task DisconnectAsync();
    Task DisableAsync();
    Task EnableAsync(VideoIntegrationConfig config);
    
    Task<StreamInfo> GetStreamInfoAsync(string cameraId, string streamId = null);
    Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync();
    Task CloseAlarmAsync(string cameraId);
    
    event EventHandler<VideoSystemEvent> EventReceived;
    event EventHandler ReconnectAttempted;
    /// <summary>
    /// Each of the two state events passes only a bool, not a richer event-data object.
    /// </summary>
    event EventHandler<bool> ConnectionStateChanged;
    event EventHandler<bool> EnabledStateChanged;
}
