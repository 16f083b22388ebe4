/*
 * Exposes version-2 video endpoints for external API clients: a paged camera listing, a stream
 * token for one camera, and intake of camera status events. Every endpoint first runs the
 * remote-video-live authorization check. Each then limits cameras to the caller's allowed regions
 * from GetRegionIdsFilterAsync, where a null result means no region limit. GetStreamInfo also runs
 * the camera license check before it asks the video service for a token. PushAlarmEvent maps the
 * event type to an event code and raises the event with the camera's tenant, region and site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.VideoIntegration;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Service;
using quadavan.Services;

namespace quadavan.LordaVo.ExternalAPIs
{
    /// <summary>
    /// External video API.
    /// Clients list cameras with GetCameras,
    /// then call GetStreamInfo(cameraDeviceId) to obtain the stream token.
    /// </summary>
    [AbpAuthorize]
    public class LordavoVideoApiAppService : ExternalApiAppServiceBase, ILordavoVideoApiAppService
    {
        private readonly IRepository<Device> _deviceRepository;
        private readonly IVideoService _videoService;
        private readonly ILicenseAppService _licenseAppService;

        public LordavoVideoApiAppService(
            IApiServiceManager apiServiceManager,
            IRepository<Device> deviceRepository,
            IVideoService videoService,
            ILicenseAppService licenseAppService)
            : base(apiServiceManager)
        {
            _deviceRepository = deviceRepository;
            _videoService = videoService;
            _licenseAppService = licenseAppService;
        }

        /// <summary>
        /// GetCameras (v2)
        /// </summary>
        [ApiVersion("2")]
        public async Task<PagedResultDto<ApiVideoCameraDto>> GetCameras(GetAllWmsCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.RemoteVideoLiveApi);

            // Fetched before the query is built so it can be used inside the LINQ filter below;
            // null leaves the listing unrestricted by region.
            var allowedRegionIds = await GetRegionIdsFilterAsync();

            var query = _deviceRepository.GetAll()
                .Where(d => (DeviceType)d.Type == DeviceType.Camera && !d.IsDeleted && d.Enabled == true);

            if (input.RegionId.HasValue)
            {
                query = query.Where(d => d.RegionId == input.RegionId.Value);
            }

            if (allowedRegionIds != null)
            {
                // While a region filter applies, cameras with no region are left out of the
                // listing.
                query = query.Where(d => d.RegionId != null && allowedRegionIds.Contains(d.RegionId.Value));
            }

            // keyword
            if (!string.IsNullOrEmpty(input.Keyword))
            {
                // The keyword is trimmed and lower-cased once, and names are lower-cased in the
                // query, so " Door " matches a camera named "Front DOOR".
                var keyword = input.Keyword.Trim().ToLower();
                query = query.Where(d => d.Name != null && d.Name.ToLower().Contains(keyword));
            }

            // Counted before Skip/Take, so TotalCount covers every match and not just the current
            // page.
            var totalCount = await query.CountAsync();

            // Ordering by name gives Skip and Take a fixed sequence, so consecutive pages neither
            // repeat nor drop cameras.
            var cameras = await query
                .OrderBy(d => d.Name)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .Select(d => new ApiVideoCameraDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    CameraIdentity = d.Identity,
                    VideoSystemName = d.Parent.Name
                })
                .ToListAsync();

            return new PagedResultDto<ApiVideoCameraDto>(totalCount, cameras);
        }

        /// <summary>
        /// Gets the stream token for a camera.
        /// </summary>
        [ApiVersion("2")]
        public async Task<StreamInfoDto> GetStreamInfo(int cameraDeviceId)
        {
            await AuthorisationCheckAsync(ApiType.RemoteVideoLiveApi);

            // Only an enabled, non-deleted camera with this id qualifies; any other device type
            // with the same id is treated as missing.
            var camera = await _deviceRepository.FirstOrDefaultAsync(d =>
                d.Id == cameraDeviceId &&
                (DeviceType)d.Type == DeviceType.Camera &&
                !d.IsDeleted &&
                d.Enabled == true);

            if (camera == null)
            {
                throw new UserFriendlyException((int)ErrorCode.RecordNotExists, L("RecordNotExists"));
            }

            var allowedRegionIds = await GetRegionIdsFilterAsync();
            // A camera with no region passes this check even when a region filter applies.
            if (allowedRegionIds != null && camera.RegionId.HasValue && !allowedRegionIds.Contains(camera.RegionId.Value))
            {
                throw new UserFriendlyException((int)ErrorCode.UserHasNoPermission, L("UnauthorisedAction"));
            }

            // license check
            await CheckCameraLicenseLimitAsync();

            // call VideoService get token
            var streamInfo = await _videoService.GetStreamInfoAsync(camera.Identity);

            // A null reply from the video service is reported as a stream failure rather than
            // passed on as an empty result.
            if (streamInfo == null)
            {
                throw new UserFriendlyException((int)ErrorCode.VideoStreamInfoFailed, L("VideoStreamNotAvailable"));
            }

            // Copies the video service's fields one by one into the API's own DTO.
            return new StreamInfoDto
            {
                Provider = streamInfo.Provider,
                SignalingBaseUrl = streamInfo.SignalingBaseUrl,
                BearerToken = streamInfo.BearerToken,
                DeviceId = streamInfo.DeviceId,
                ExpiresAt = streamInfo.ExpiresAt
            };
        }

        /// <summary>
        /// PushAlarmEvent (v2)
        /// </summary>
        [ApiVersion("2")]
        [HttpPost]
        public async Task PushAlarmEvent(ApiVideoAlarmEventDto input)
        {
            await AuthorisationCheckAsync(ApiType.RemoteVideoLiveApi);

            // The null-conditional also catches a null body, which gets the same invalid-parameter
            // error as a missing identity.
            if (string.IsNullOrEmpty(input?.CameraIdentity))
            {
                throw new UserFriendlyException((int)ErrorCode.IsInvalid, L("InvalidParameter"));
            }

            // Unlike GetStreamInfo, the lookup is by identity rather than id and does not require
            // Enabled, so disabled cameras can still report events.
            var camera = await _deviceRepository.FirstOrDefaultAsync(d =>
                d.Identity == input.CameraIdentity &&
                (DeviceType)d.Type == DeviceType.Camera &&
                !d.IsDeleted);

            if (camera == null)
            {
                throw new UserFriendlyException((int)ErrorCode.RecordNotExists, L("RecordNotExists"));
            }

            var allowedRegionIds = await GetRegionIdsFilterAsync();
            if (allowedRegionIds != null && camera.RegionId.HasValue && !allowedRegionIds.Contains(camera.RegionId.Value))
            {
                throw new UserFriendlyException((int)ErrorCode.UserHasNoPermission, L("UnauthorisedAction"));
            }

            // Lower-casing makes matching case-insensitive, so "CameraOffline" becomes
            // "cameraoffline" and maps to VideoCameraOffline.
            var eventTypeNormalised = input.EventType?.ToLowerInvariant();
            // A missing timestamp falls back to the current UTC time.
            var timestamp = input.Timestamp ?? DateTime.UtcNow;

            var eventMap = new Dictionary<string, EventCode>
            {
                ["cameraoffline"] = EventCode.VideoCameraOffline,
                ["cameraonline"] = EventCode.VideoCameraOnline,
             };

            // A null or unmapped type skips this branch and falls through to the error below.
            if (eventTypeNormalised != null && eventMap.ContainsKey(eventTypeNormalised))
            {
                await EventServiceClient.RaiseEventAsync(
                    BuildVideoEventCosInfo(camera, eventMap[eventTypeNormalised], timestamp, input.Description));
                return;
            }

            // The error text lists the map keys, which here yields "cameraoffline, cameraonline".
            var supported = string.Join(", ", eventMap.Select(x => x.Key));
            throw new UserFriendlyException((int)ErrorCode.IsInvalid,
                $"Unknown EventType '{input.EventType}'. Supported values: {supported}");
        }

        /// <summary>
        /// Camera device license check
        /// </summary>
        private async Task CheckCameraLicenseLimitAsync()
        {
            // The license's camera module holds the maximum number of cameras as a string value.
            var licenseInfo = await _licenseAppService.GetLicenseInfo();
            var cameraModule = licenseInfo.Modules?.FirstOrDefault(m => m.ModuleType == ModuleType.Camera);

            // A missing camera module, or a value that is not an integer, fails the request with
            // the same error as an exceeded limit.
            if (cameraModule == null || !int.TryParse(cameraModule.Value, out var maxAllowed))
            {
                throw new UserFriendlyException((int)ErrorCode.RequestVideoStreamingFailed, L("CameraLicenseLimitExceeded"));
            }

            // Counts every enabled, non-deleted camera, not only those in the caller's regions.
            var currentCount = await _deviceRepository.GetAll()
                .Where(d => (DeviceType)d.Type == DeviceType.Camera && !d.IsDeleted && d.Enabled == true)
                .CountAsync();

            // The comparison is strict: with a limit of 10, ten enabled cameras pass and eleven
            // fail.
            if (currentCount > maxAllowed)
            {
                throw new UserFriendlyException((int)ErrorCode.RequestVideoStreamingFailed, L("CameraLicenseLimitExceeded"));
            }
        }

        /// <summary>
        /// Build video event message structure
        /// </summary>
        private static EventCosInfo BuildVideoEventCosInfo(Device camera, EventCode eventCode, DateTime timestamp, string description)
        {
            // The event takes its tenant, region and site from the camera, and the client's
            // description goes into OtherInfo.
            return new EventCosInfo
            {
                DeviceUid = camera.DeviceUid,
                TenantId = camera.TenantId,
                RegionId = camera.RegionId,
                SiteId = camera.SiteId,
                EventCode = eventCode,
                DeviceName = camera.Name,
                OccurredTime = timestamp,
                EventInfoData = new EventInfoData
                {
                    OtherInfo = description
                }
            };
        }
    }
}
