/*
 * Defines the kinds of event a video system can report, and the record that carries each event's
 * type, camera, time and description.
 */
namespace quadavan.Services.Video.Models;

public enum VideoEventType
{
	AccessGranted,
	AccessDenied,
	DoorOpened,
	DoorForced,
	DoorHeldOpen,
	MotionStarted,
	MotionStopped,
	LineCrossing,
	Loitering,
	ObjectDetected,
	CameraOnline,
	CameraOffline,
	RecordingStarted,
	RecordingStopped,
	AlarmTriggered,
	AlarmAcknowledged,
	AlarmClosed,
	InputActivated,
	OutputActivated,
	/// <summary>
	/// Catch-all for events that fit none of the named kinds.
	/// </summary>
	Other
}

public class VideoSystemEvent
{
	public VideoEventType Type { get; set; }
	public string CameraId { get; set; }
	public string CameraName { get; set; }
	public DateTime Timestamp { get; set; }
	public string Description { get; set; }
}
