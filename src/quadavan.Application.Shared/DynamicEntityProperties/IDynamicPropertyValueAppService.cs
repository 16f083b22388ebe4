/*
 * Declares asynchronous create, read, update and delete for dynamic property value records keyed
 * by integer id.
 */
using Abp.Application.Services.Dto;
using quadavan.DynamicEntityProperties.Dto;

namespace quadavan.DynamicEntityProperties
{
    public interface IDynamicPropertyValueAppService
    {
        System.Threading.Tasks.Task<DynamicPropertyValueDto> Get(int id);

        /// <summary>
        /// The EntityDto carries a single integer id that selects whose values are listed, so this
        /// returns a filtered list rather than every value.
        /// </summary>
        System.Threading.Tasks.Task<ListResultDto<DynamicPropertyValueDto>> GetAllValuesOfDynamicProperty(EntityDto input);

        System.Threading.Tasks.Task Add(DynamicPropertyValueDto dto);

        System.Threading.Tasks.Task Update(DynamicPropertyValueDto dto);

        System.Threading.Tasks.Task Delete(int id);
    }
}
