/*
 * Carries the page size and offset of a paged list request, checked by the Range attributes.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Dto
{
    /// <summary>
    /// Paging input, within AppConsts' page size limits.
    /// </summary>
    public class PagedInputDto : IPagedResultRequest
    {
        [Range(1, AppConsts.MaxPageSize)]
        public int MaxResultCount { get; set; }

        [Range(0, int.MaxValue)]
        public int SkipCount { get; set; }

        public PagedInputDto()
        {
            // Without this default, MaxResultCount would be 0 and fail the Range minimum of 1.
            MaxResultCount = AppConsts.DefaultPageSize;
        }
    }
}
