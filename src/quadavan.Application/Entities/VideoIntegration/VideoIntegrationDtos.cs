using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.VideoIntegration
{
    /// <summary>
    /// A row of the video system list (WmsVideoIntegrationAppService.GetAllVideoSystems).
    /// </summary>
    public class VideoSystemForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string DeviceUid { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public bool Enabled { get; set; }

        public bool Selected { get; set; }

        /// <summary>The name of the device's last event code, or null when it has none.</summary>
        public string StatusEventCode { get; set; }

        public string ProviderType { get; set; }

        public string ServerUrl { get; set; }
    }

    /// <summary>
    /// A video system as the edit form holds it; an Id above zero edits that system, else a new one is created.
    /// </summary>
    public class CreateOrEditVideoSystemDto : NullableIdDto
    {
        public string Name { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public bool Enabled { get; set; }

        public string ProviderType { get; set; }

        public string ServerUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// A camera of a video system, with its stream profiles (WmsVideoIntegrationAppService.GetVideoCameras, GetCamerasByIds).
    /// </summary>
    public class VideoCameraForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string CameraIdentity { get; set; }

        public int VideoSystemId { get; set; }

        public string VideoSystemName { get; set; }

        public bool IsLicensed { get; set; }

        public bool Selected { get; set; }

        public List<VideoCameraStreamProfileDto> Streams { get; set; }
    }

    /// <summary>
    /// A camera as the edit form holds it (WmsVideoIntegrationAppService.GetVideoCameraForEdit).
    /// </summary>
    public class CreateOrEditVideoCameraDto : EntityDto
    {
        public string Name { get; set; }

        public string CameraIdentity { get; set; }

        public int VideoSystemId { get; set; }

        public List<VideoCameraStreamProfileDto> Streams { get; set; }
    }

    /// <summary>
    /// One stream of a camera, from its VideoCameraConfig.
    /// </summary>
    public class VideoCameraStreamProfileDto
    {
        public string StreamId { get; set; }

        public string DisplayName { get; set; }

        public string Resolution { get; set; }

        public double Fps { get; set; }

        public bool LiveDefault { get; set; }

        public bool DefaultPlayback { get; set; }

        public string LiveMode { get; set; }
    }

    /// <summary>
    /// The cameras to license, unlicense or fetch.
    /// </summary>
    public class CameraListDto
    {
        public List<int> CameraIds { get; set; }
    }

    /// <summary>
    /// Where and how to open a camera's stream (WmsVideoStreamAppService, LordavoVideoApiAppService),
    /// from the video service's StreamInfo.
    /// </summary>
    public class StreamInfoDto
    {
        public string Provider { get; set; }

        public string SignalingBaseUrl { get; set; }

        public string BearerToken { get; set; }

        public string DeviceId { get; set; }

        public DateTime ExpiresAt { get; set; }

        /// <summary>The start of a recorded stream; null for a live one.</summary>
        public DateTime? PlaybackStartTime { get; set; }
    }
}
