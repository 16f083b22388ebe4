/*
 * Declares asynchronous create, read, update, delete and list operations for dynamic property
 * records, keyed by integer id.
 */
using Abp.Application.Services.Dto;
using Abp.UI.Inputs;
using quadavan.DynamicEntityProperties.Dto;
using System.Threading.Tasks;

namespace quadavan.DynamicEntityProperties
{
    public interface IDynamicPropertyAppService
    {
        Task<DynamicPropertyDto> Get(int id);

        Task<ListResultDto<DynamicPropertyDto>> GetAll();

        Task Add(DynamicPropertyDto dto);

        Task Update(DynamicPropertyDto dto);

        Task Delete(int id);

        /// <summary>
        /// This is the only member that is synchronous: it looks up an ABP IInputType by its string
        /// name.
        /// </summary>
        IInputType FindAllowedInputType(string name);
    }
}
