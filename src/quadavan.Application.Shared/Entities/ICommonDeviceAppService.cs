/*
 * Declares the members shared by controller-scoped device services. It extends
 * IDeleteDeviceAppService, so every implementer also supplies Delete.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface ICommonDeviceAppService : IDeleteDeviceAppService
    {
        Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input);

        /// <summary>
        /// Both this and GetDeviceCount are scoped to a single controller id.
        /// </summary>
        Task<int> GetNextAvailableNumber(int controllerId);

        Task<UmsDeviceCountDto> GetDeviceCount(int controllerId);

        Task<UmsDeviceLinkedDto> GetDeviceLinked(int id);
        Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input);
    }
}
