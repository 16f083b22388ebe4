/*
 * Returns connection details for a camera's live or recorded video stream. Both public methods
 * share InternalGetStreamUrl, which first calls GetCameraAsync to check that the device is an
 * existing, non-deleted, enabled camera within the licensed camera count and the caller's regions.
 * It then asks the video service for stream info, moves a recorded start time back by a tenant
 * setting, and raises an operator event with the operator's region. Failures surface as
 * UserFriendlyException, except that missing stream info returns null when suppression is
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.Entities.VideoIntegration;
using quadavan.Services;
using quadavan.Services.Video.Models;
using quadavan.ServiceCore.Shared;
using Abp.Application.Services.Dto;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public class WmsVideoStreamAppService : LordavoAppServiceBase, IWmsVideoStreamAppService
    {
        private readonly IRepository<Device> _deviceRepository;
        private readonly IVideoService _videoService;
        private readonly IWmsRegionsAppService _regionsAppService;
        private readonly ILicenseAppService _licenseAppService;

        public WmsVideoStreamAppService(IRepository<Device> deviceRepository,
            IVideoService videoService,
            IServicePermissionManager servicePermissionManager,
            IWmsRegionsAppService regionsAppService,
            ILicenseAppService licenseAppService)
        {
            _deviceRepository = deviceRepository;
            _videoService = videoService;
            _servicePermissionManager = servicePermissionManager;
            _regionsAppService = regionsAppService;
            _licenseAppService = licenseAppService;
        }

        [AbpAuthorize(AppPermissions.Pages_VideoControls_ViewLive)]
        public Task<StreamInfoDto> GetLiveStreamUrl(int cameraDeviceId, string streamId, bool supressErrorReporting)
            => InternalGetStreamUrl(cameraDeviceId, streamId, null, supressErrorReporting);

        [AbpAuthorize(AppPermissions.Pages_VideoControls_ViewRecorded)]
        public Task<StreamInfoDto> GetRecordedStreamUrl(int cameraDeviceId, string streamId, DateTime startTime, bool supressErrorReporting)
            => InternalGetStreamUrl(cameraDeviceId, streamId, startTime, supressErrorReporting);

        private async Task<StreamInfoDto> InternalGetStreamUrl(int cameraDeviceId,
            string streamId,
            DateTime? startTime,
            bool supressErrorReporting)
        {
            var camera = await GetCameraAsync(cameraDeviceId);
            var info = await _videoService.GetStreamInfoAsync(camera.Identity, streamId);
            // Suppression covers only missing stream info; camera, license and region checks still
            // throw.
            if (info == null)
            {
                if (supressErrorReporting)
                {
                    return null;
                }
                throw new UserFriendlyException((int)WmsValidationCode.SystemServiceError, L("VideoStreamNotAvailable"));
            }

            if (startTime.HasValue)
            {
                // A missing or non-numeric setting leaves offsetSeconds at 0, so there is no
                // shift. With 10, a start of 12:00:00 becomes 11:59:50, and PlaybackStartTime
                // returns the shifted value.
                int.TryParse(
                    await SettingManager.GetSettingValueForTenantAsync("App.TenantManagement.VideoPlaybackOffsetSeconds", AbpSession.TenantId.GetValueOrDefault()),
                    out var offsetSeconds);
                startTime = startTime.Value.AddSeconds(-offsetSeconds);
            }

            var regionId = await GetOperatorRegionIdAsync();
            // The event text depends on whether a start time was given: live requests pass none,
            // recorded requests always do.
            var eventDescription = startTime.HasValue ? L("RequestedRecordedVideo") : L("RequestedLiveVideo");
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.VideoFeed, AbpSession.UserId.Value,
                eventDescription + " " + camera.Name, regionId);

            return new StreamInfoDto
            {
                Provider = info.Provider,
                SignalingBaseUrl = info.SignalingBaseUrl,
                BearerToken = info.BearerToken,
                DeviceId = info.DeviceId,
                ExpiresAt = info.ExpiresAt,
                PlaybackStartTime = startTime
            };
        }

        private async Task<Device> GetCameraAsync(int cameraDeviceId)
        {
            // A device of another type, or one that is soft-deleted, is reported as not existing.
            var camera = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == cameraDeviceId && d.Type == DeviceType.Camera && !d.IsDeleted);
            if (camera == null)
            {
                throw new UserFriendlyException((int)WmsValidationCode.RecordNotExists, L("RecordNotExists"));
            }

            // Enabled is compared with true, so both false and null are rejected as not licensed.
            if (camera.Enabled != true)
            {
                throw new UserFriendlyException((int)WmsValidationCode.SystemServiceError, L("CameraNotLicensed"));
            }

            // The license check runs on every stream request, after the camera itself has passed.
            await CheckCameraLicenseLimitAsync();

            var regionIdsFilter = await GetRegionIdsFilterAsync();
            // A null filter means no region restriction, and a camera with no region always
            // passes.
            if (regionIdsFilter != null && camera.RegionId.HasValue && !regionIdsFilter.Contains(camera.RegionId.Value))
            {
                throw new UserFriendlyException((int)WmsValidationCode.OutsideOfAllocatedRegions, L("UnauthorisedAction"));
            }

            return camera;
        }

        private async Task CheckCameraLicenseLimitAsync()
        {
            var modules = (await _licenseAppService.GetLicenseInfo()).Modules;
            var cameraModule = modules?.FirstOrDefault(m => m.ModuleType == ModuleType.Camera);
            // A missing camera module, or a value that is not an integer, is treated as exceeding
            // the limit.
            if (cameraModule == null || !int.TryParse(cameraModule.Value, out var maxAllowed))
            {
                throw new UserFriendlyException((int)WmsValidationCode.SystemServiceError, L("CameraLicenseLimitExceeded"));
            }

            var currentCount = await _deviceRepository.GetAll()
                .CountAsync(d => d.Type == DeviceType.Camera && !d.IsDeleted && d.Enabled == true);
            // Only a count above the limit fails. With a limit of 8, eight enabled cameras pass
            // and nine fail.
            if (currentCount > maxAllowed)
            {
                throw new UserFriendlyException((int)WmsValidationCode.SystemServiceError, L("CameraLicenseLimitExceeded"));
            }
        }

        private async Task<int?> GetOperatorRegionIdAsync()
        {
            // The region reported with the event is worked out by the regions service from the
            // operator's assigned regions.
            var regionIdsByOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(AbpSession.UserId.Value);
            return await _regionsAppService.GetInternalGeneratedRegionAsync(regionIdsByOperator);
        }
    }
}
