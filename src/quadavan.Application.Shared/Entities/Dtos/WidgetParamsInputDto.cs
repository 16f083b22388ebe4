/*
 * Pairs a widget name with an ordered list of ActionParameter values in one input object.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class WidgetParamsInputDto
    {
        public string WidgetName { get; set; }

        public IList<ActionParameter> Parameters { get; set; }
    }
}
