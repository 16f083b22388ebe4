/*
 * Contract for a custom field DTO: its data type plus a list of resource label strings.
 */
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface ICustomFieldDto
    {
        public CustomDataType CustomType { get; set; }

        public IList<string> DtoResourceLabels { get; set; }
    }
}
