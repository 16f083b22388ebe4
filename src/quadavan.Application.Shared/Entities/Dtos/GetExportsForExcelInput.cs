/*
 * Carries the filter parameters for an Excel export request.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetExportsForExcelInput
    {
        public IList<ActionParameter> Filters { get; set; }
    }
}
