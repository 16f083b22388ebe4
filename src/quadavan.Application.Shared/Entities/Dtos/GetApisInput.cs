/*
 * Paged API query with a filter, an optional ApiType and a selected-only flag, without the 500-row
 * default.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetApisInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public ApiType? ApiType { get; set; }
        public bool OnlySelected { get; set; }
    }
}
