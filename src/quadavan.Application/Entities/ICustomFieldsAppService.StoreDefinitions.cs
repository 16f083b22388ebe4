/*
 * Declares the Sensei store definitions and map-type lookups that CustomFieldsAppService
 * implements.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial interface ICustomFieldsAppService
    {
        Task<List<CustomFieldStoreDefinitionDto>> GetAllSenseiStoreCustomFieldDefinitions(quadavanEntityBaseDto input);

        /// <summary>
        /// Called with no map types, it lists every field without a mapped value.
        /// </summary>
        Task<List<CustomFieldMappedDto>> GetListByMapType(params MappingType[] mapTypes);
    }
}
