/*
 * Contract for reading change history: given an entity, returns its recorded changes with their
 * property changes, wrapped in a ListResultDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using quadavan.Dto;
using quadavan.EntityChanges.Dto;

namespace quadavan.EntityChanges
{
    public interface IEntityChangeAppService : IApplicationService, ITransientDependency
    {
        Task<ListResultDto<EntityAndPropertyChangeListDto>> GetEntityChangesByEntity(GetEntityChangesByEntityInput input);
    }
}
