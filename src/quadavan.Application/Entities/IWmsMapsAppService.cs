/*
 * ABP application service contract for maps. It covers paged listing, create-or-edit and delete of
 * maps, and changing a map's background image. It also handles map elements by map id and looks up
 * the link maps for a device uid string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities;

public interface IWmsMapsAppService : IApplicationService
{
    Task<PagedResultDto<MapDto>> GetAll(GetAllWmsCommonsInput input);

    /// <summary>
    /// SelectAll returns an int from the same filter input that GetAll takes. DeleteSelectedItems
    /// takes no input, so the caller does not name the items it removes.
    /// </summary>
    Task<int> SelectAll(GetAllWmsCommonsInput input);

    Task DeleteSelectedItems();

    Task<int> CreateOrEdit(CreateOrEditMapDto input);

    Task Delete(EntityDto input);
    Task ChangeBackgroundImage(BlobDto input);

    Task<MapDto> GetMapInfo(EntityDto input);
    Task<int> CreateOrEditMapElement(CreateOrEditMapElementDto input);
    Task DeleteMapElement(EntityDto input);
    Task UpdateMapElements(List<CreateOrEditMapElementDto> input);
    Task<IList<CreateOrEditMapElementDto>> GetMapElements(EntityDto input);
    Task<IList<LinkMap>> GetDeviceMaps(string deviceUid);
}
