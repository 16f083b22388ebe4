/*
 * Contract for the video API. It lists cameras with paging, returns stream info looked up by
 * camera device id, and accepts pushed alarm events.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.Entities.VideoIntegration;

namespace quadavan.LordaVo.ExternalAPIs;

public interface ILordavoVideoApiAppService
{
    Task<PagedResultDto<ApiVideoCameraDto>> GetCameras(GetAllWmsCommonsInput input);

    Task<StreamInfoDto> GetStreamInfo(int cameraDeviceId);

    Task PushAlarmEvent(ApiVideoAlarmEventDto input);
}
