/*
 * Declares paged listing, view, edit fetch, save and delete for PAG records.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IPAGsAppService : IApplicationService
    {
        Task<PagedResultDto<PAGForViewDto>> GetAll(GetAllCommonsInput input);

        Task<PAGForViewDto> GetPAGForView(int id);

        Task<CreateOrEditPAGDto> GetPAGForEdit(EntityDto input);

        /// <summary>
        /// Returns no id, so callers receive nothing back from a save.
        /// </summary>
        Task CreateOrEdit(CreateOrEditPAGDto input);

        Task Delete(EntityDto input);
    }
}
