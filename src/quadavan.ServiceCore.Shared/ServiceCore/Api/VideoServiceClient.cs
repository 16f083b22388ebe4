/*
 * Client for the video service: each method wraps its argument in an IpcMsg with a video message
 * type, serializes it to JSON and publishes it as a persistent message to "video.request". The
 * methods return plain Task, so callers can await the publish but do not see its bool result. No
 * reply is awaited and no state is kept between calls.
 */
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
namespace quadavan.ServiceCore.Api
{
    public class VideoServiceClient : CommonServiceClient
    {
        /// <summary>
        /// Sends only the alarm uid string as the body.
        /// </summary>
        public static Task CloseAlarmAsync(string alarmUid)
        {
            var msg = new IpcMsg<string>(IpcMessageType.Video_CloseAlarmOnExternalServer)
            {
                Body = alarmUid
            };

            string json = JsonSerializer.Serialize(msg);
            return PublishPersistMessageAsync("video.request", json);
        }

        public static Task DisconnectVideoIntegrationAsync(int videoSystemDeviceId)
        {
            var msg = new IpcMsg<int>(IpcMessageType.Video_Disconnect)
            {
                Body = videoSystemDeviceId
            };

            string json = JsonSerializer.Serialize(msg);
            return PublishPersistMessageAsync("video.request", json);
        }

        public static Task DisableVideoIntegrationAsync(int videoSystemDeviceId)
        {
            var msg = new IpcMsg<int>(IpcMessageType.Video_DisableDevice)
            {
                Body = videoSystemDeviceId
            };

            string json = JsonSerializer.Serialize(msg);
            return PublishPersistMessageAsync("video.request", json);
        }

        public static Task EnableVideoIntegrationAsync(int videoSystemDeviceId, VideoIntegrationConfig config)
        {
            // The envelope holds one body, so device id and configuration travel together in
            // EnableVideoIntegrationMsg.
            var msg = new IpcMsg<EnableVideoIntegrationMsg>(IpcMessageType.Video_EnableDevice)
            {
                Body = new EnableVideoIntegrationMsg { DeviceId = videoSystemDeviceId, Config = config }
            };

            string json = JsonSerializer.Serialize(msg);
            return PublishPersistMessageAsync("video.request", json);
        }
    }

    /// <summary>
    /// Body for the enable request, pairing a video device id with its integration configuration.
    /// </summary>
    public class EnableVideoIntegrationMsg
    {
        public int DeviceId { get; set; }
        public VideoIntegrationConfig Config { get; set; } = null!;
    }
}
