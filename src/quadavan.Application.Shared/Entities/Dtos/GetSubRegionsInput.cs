/*
 * Requests one page of a region's sub-regions. It takes its key from EntityDto, so it must declare
 * the paging and sorting members itself, since a class can inherit only one base.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetSubRegionsInput : EntityDto, IPagedAndSortedResultRequest
    {
        public string Filter { get; set; }
        public string Sorting { get; set; }
        public int SkipCount { get; set; }
        /// <summary>
        /// Uses ABP's default page size when the caller sends none.
        /// </summary>
        public int MaxResultCount { get; set; } = PagedAndSortedResultRequestDto.DefaultMaxResultCount;
        public bool IncludeMatchedChildren { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
    }

}
