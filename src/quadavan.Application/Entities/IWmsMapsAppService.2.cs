/*
 * Declares the application service for maps. It covers paged listing, selection, bulk delete, save
 * and delete, background image changes and map info. It also edits map elements one at a time or
 * as a list, and finds the maps linked to a device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public interface IWmsMapsAppService : IApplicationService
    {
        Task<PagedResultDto<MapDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        Task DeleteSelectedItems();

        Task<int> CreateOrEdit(CreateOrEditMapDto input);

        Task Delete(EntityDto input);

        Task ChangeBackgroundImage(BlobDto input);

        Task<MapDto> GetMapInfo(EntityDto input);

        Task<int> CreateOrEditMapElement(CreateOrEditMapElementDto input);

        Task DeleteMapElement(EntityDto input);

        /// <summary>
        /// Takes a whole list of element DTOs in one call, while CreateOrEditMapElement handles a
        /// single element.
        /// </summary>
        Task UpdateMapElements(List<CreateOrEditMapElementDto> input);

        /// <summary>
        /// Returns elements in the same DTO type that the create, edit and update methods accept.
        /// </summary>
        Task<IList<CreateOrEditMapElementDto>> GetMapElements(EntityDto input);

        /// <summary>
        /// Looks maps up by a device's string uid and returns LinkMap entries.
        /// </summary>
        Task<IList<LinkMap>> GetDeviceMaps(string deviceUid);
    }
}
