/*
 * Adds a text filter to ABP's paging and sorting request fields.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
	public class GetAllForLookupTableInput : PagedAndSortedResultRequestDto
	{
		public string Filter { get; set; }
	}
}
