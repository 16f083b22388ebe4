/*
 * Declares asynchronous create, read, update and delete for dynamic entity property value records
 * keyed by integer id. Add and Update both take the same DTO type, GetAll is filtered by a
 * GetAllInput, and a bulk query has its own input and output wrapper types.
 */
using Abp.Application.Services.Dto;
using quadavan.DynamicEntityProperties.Dto;
using quadavan.DynamicEntityPropertyValues.Dto;
using System.Threading.Tasks;

namespace quadavan.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyValueAppService
    {
        Task<DynamicEntityPropertyValueDto> Get(int id);

        Task<ListResultDto<DynamicEntityPropertyValueDto>> GetAll(GetAllInput input);

        Task Add(DynamicEntityPropertyValueDto input);

        Task Update(DynamicEntityPropertyValueDto input);

        Task Delete(int id);

        Task<GetAllDynamicEntityPropertyValuesOutput> GetAllDynamicEntityPropertyValues(GetAllDynamicEntityPropertyValuesInput input);
    }
}
