/*
 * Declares the asynchronous contract for dynamic entity property records. Single records are read,
 * added, updated and deleted by integer id. Lists come in three forms: every record, the records
 * filtered by a DynamicEntityPropertyGetAllInput, and a separate summary list of entities that
 * have such properties.
 */
using Abp.Application.Services.Dto;
using quadavan.DynamicEntityProperties.Dto;

namespace quadavan.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyAppService
    {
        System.Threading.Tasks.Task<DynamicEntityPropertyDto> Get(int id);

        System.Threading.Tasks.Task<ListResultDto<DynamicEntityPropertyDto>> GetAllPropertiesOfAnEntity(DynamicEntityPropertyGetAllInput input);

        System.Threading.Tasks.Task<ListResultDto<DynamicEntityPropertyDto>> GetAll();

        System.Threading.Tasks.Task Add(DynamicEntityPropertyDto dto);

        System.Threading.Tasks.Task Update(DynamicEntityPropertyDto dto);

        System.Threading.Tasks.Task Delete(int id);

        System.Threading.Tasks.Task<ListResultDto<GetAllEntitiesHasDynamicPropertyOutput>> GetAllEntitiesHasDynamicProperty();
    }
}
