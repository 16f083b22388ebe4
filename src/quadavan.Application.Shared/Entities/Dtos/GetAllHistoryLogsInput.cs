/*
 * Pages and sorts history logs by a list of filter parameters.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetAllHistoryLogsInput : PagedAndSortedResultRequestDto
    {
        /// <summary>
        /// Declared as a field rather than a property.
        /// </summary>
        public bool OutputToApi;
        public IList<ActionParameter> Filters { get; set; }
    }
}
