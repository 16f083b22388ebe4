/*
 * Declares the application-service contracts of video integration: one for managing video systems
 * and their cameras, including licensing, syncing and list selection, and one for getting a
 * camera's live or recorded stream address as a StreamInfoDto.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.VideoIntegration
{
    /// <summary>
    /// Video systems and their cameras (WmsVideoIntegrationAppService).
    /// </summary>
    public interface IWmsVideoIntegrationAppService : IApplicationService
    {
        Task<PagedResultDto<VideoSystemForViewDto>> GetAllVideoSystems(GetAllWmsCommonsInput input);

        Task<CreateOrEditVideoSystemDto> GetVideoSystemForEdit(EntityDto input);

        Task<int> CreateOrEditVideoSystem(CreateOrEditVideoSystemDto input);

        Task DeleteVideoSystem(EntityDto input);

        Task<PagedResultDto<VideoCameraForViewDto>> GetVideoCameras(GetVideoCamerasInput input);

        /// <summary>
        /// Takes the same input as GetVideoCameras, so a count can be asked for the same filter as
        /// the paged list.
        /// </summary>
        Task<int> GetVideoCamerasCount(GetVideoCamerasInput input);

        Task LicenseCameras(CameraListDto input);

        Task UnlicenseCameras(CameraListDto input);

        Task<bool> ApplySelectedList(ApplyListInput input);

        Task<CreateOrEditVideoCameraDto> GetVideoCameraForEdit(EntityDto input);

        Task<int> SyncCameras(EntityDto videoSystemInput);

        Task<IList<VideoCameraForViewDto>> GetCamerasByIds(CameraListDto cameraList);

        Task<VideoIntegrationConfig> GetVideoIntegrationConfig(int deviceId);

        /// <summary>
        /// Enable and disable address the video system by its device uid string, not by an
        /// EntityDto id as DeleteVideoSystem does.
        /// </summary>
        Task EnableVideoSystem(string uid);

        Task DisableVideoSystem(string uid);

        Task DeleteSelectedItems();
    }

    /// <summary>
    /// Live and recorded stream addresses of a camera (WmsVideoStreamAppService).
    /// </summary>
    public interface IWmsVideoStreamAppService : IApplicationService
    {
        Task<StreamInfoDto> GetLiveStreamUrl(int cameraDeviceId, string streamId, bool supressErrorReporting);

        /// <summary>
        /// Differs from the live call only by startTime, the point the recorded stream opens at.
        /// </summary>
        Task<StreamInfoDto> GetRecordedStreamUrl(int cameraDeviceId, string streamId, DateTime startTime, bool supressErrorReporting);
    }
}
