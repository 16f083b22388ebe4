/*
 * Declares two synchronous lookups; each returns a plain list of name strings, one for allowed
 * input types and one for entities.
 */
using System.Collections.Generic;

namespace quadavan.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyDefinitionAppService
    {
        List<string> GetAllAllowedInputTypeNames();
        List<string> GetAllEntities();
    }
}
