/*
 * Declares card programmer device management: paged listing, selection, create, edit and delete,
 * settings update and retrieval, and a per-user current programmer.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface ICardProgrammersAppService : IApplicationService
    {
        Task<PagedResultDto<DeviceDto>> GetAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// SelectAll takes the same filter as GetAll and returns a count.
        /// </summary>
        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no arguments, so the items it deletes are not passed in by the caller.
        /// </summary>
        Task DeleteSelectedItems();

        Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input);

        Task Delete(EntityDto input);

        Task UpdateSettings(CardProgrammerSettingsDto input);

        /// <summary>
        /// Both values are plain strings and nothing is returned to the caller.
        /// </summary>
        Task DownloadScpInterfaceInstaller(string scpApiKey, string serverURL);
        Task SetCurrentUserProgrammer(EntityDto input);
        Task<DeviceDto> GetCurrentUserProgrammer();
        Task<CardProgrammerSettingsDto> RetrieveSettings(EntityDto inputt);
    }
}
