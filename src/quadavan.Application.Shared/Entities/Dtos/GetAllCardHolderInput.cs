/*
 * Card holder list inputs: a bare filter for the Excel variant, and a paged, sorted query that can
 * be narrowed by department.
 */
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Linq.Extensions;

namespace quadavan.Entities.Dtos
{
    public class GetAllCardHoldersForExcelInput
	{
		public string Filter { get; set; }
	}

	public class GetAllCardHoldersInput : GetAllCommonsInput
    {
		public int? DepartmentId { get; set; }
	}
}
