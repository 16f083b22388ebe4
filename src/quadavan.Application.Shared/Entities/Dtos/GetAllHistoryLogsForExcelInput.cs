/*
 * Carries the filter parameters for a history log Excel export.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
	public class GetAllHistoryLogsForExcelInput
    {
		public IList<ActionParameter> Filters { get; set; }
	}
}
