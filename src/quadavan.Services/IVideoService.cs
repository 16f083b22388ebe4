using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Video.Models;

namespace quadavan.Services;

/// <summary>
/// Works per video system device: most calls take videoSystemDeviceId, but GetStreamInfoAsync and
/// CloseAlarmAsync take only a camera or alarm uid.
/// </summary>
public interface IVideoService : ILordaVoService
{
	/// <summary>
	/// Resolves live/playback information + bearer for the given camera.
	/// </summary>
	/// <param name="cameraId">The UID of the camera</param>
	/// <param name="streamId">Optional StreamReferenceId to use. If not specified, uses default LiveDefault stream</param>
	/// <returns>Stream connection info including server URL and bearer token</returns>
	Task<StreamInfo> GetStreamInfoAsync(string cameraId, string? streamId = null);
	
	/// <summary>
	/// Refreshes the camera list from the video integration of the given device.
	/// </summary>
	Task<IReadOnlyList<CameraDiscoveryResult>> DiscoverCamerasAsync(int videoSystemDeviceId);

	/// <summary>
	/// Closes the alarm with the given uid.
	/// </summary>
	Task CloseAlarmAsync(string alarmUid);
	
	/// <summary>
	/// Refreshes the camera index of the given video integration device.
	/// </summary>
	Task RefreshCameraIndexAsync(int videoSystemDeviceId);
	
	/// <summary>
	/// Reconnects to a video integration device with the given settings.
	/// </summary>
	Task ReconnectVideoIntegrationAsync(int videoSystemDeviceId, VideoIntegrationConfig config, bool fireConnectionEvent);
	
	/// <summary>
	/// Disconnects from a video integration device.
	/// </summary>
	Task DisconnectVideoIntegrationAsync(int videoSystemDeviceId);
	
	/// <summary>
	/// Disables access to a video integration device.
	/// </summary>
	Task DisableVideoIntegrationAsync(int videoSystemDeviceId);
	
	/// <summary>
	/// Enables access to a video integration device.
	/// </summary>
	Task EnableVideoIntegrationAsync(int videoSystemDeviceId, VideoIntegrationConfig config);
	
	/// <summary>
	/// Connects to a new video integration device.
	/// </summary>
	Task ConnectNewVideoIntegrationAsync(int videoSystemDeviceId, string deviceUid, VideoIntegrationConfig config);
}
