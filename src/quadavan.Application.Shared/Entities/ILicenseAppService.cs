/*
 * Declares license reading and applying, plus count queries for devices, operators and floating
 * licenses. It does not derive from IApplicationService.
 */
using Abp.Application.Services;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public interface ILicenseAppService
    {
        Task<LicenceInfoDto> GetLicenseInfo();
        Task<bool> ApplyLicenseInfo(ApplyLicenseDto applyLicenseDto);
        /// <summary>
        /// The total is per DeviceType.
        /// </summary>
        Task<int> GetTotalCount(DeviceType deviceType);
        Task<int> GetOperatorLicensedCount();
        Task<int> GetAllowedFloatingLicense();
    }
}
