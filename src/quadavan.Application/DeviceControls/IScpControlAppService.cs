using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.DeviceControls.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls
{
    /// <summary>
    /// The card programmer: writes user and configuration cards (ScpControlAppService).
    /// </summary>
    public interface IScpControlAppService : IApplicationService
    {
        Task<ScpResult> WriteUserCard(WriteCardControlDto input);

        Task<ScpResult> WriteConfigCard(WriteConfigCardDto input);

        Task<ScpResult> CommonScpControl(DeviceCommandAction input);
    }
}
