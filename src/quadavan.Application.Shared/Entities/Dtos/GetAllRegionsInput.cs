/*
 * Adds child matching, status filters and a region UID string to GetAllWmsCommonsInput for region
 * queries.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{

    public class GetAllRegionsInput : GetAllWmsCommonsInput
    {
        public bool IncludeMatchedChildren { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
        public string RegionUID { get; set; }
    }
}
