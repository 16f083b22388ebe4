/*
 * Carries the CSV export's request settings as plain properties: only MaxRows and Separator start
 * with values, and AllowedSorting is a get-only list created for each instance.
 */
using System;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The card holder list's filters, sort and file options of the CSV export
    /// (WmsCardHoldersAppService.ExportCardHoldersToCsvAsync).
    /// </summary>
    public partial class ExportCardHoldersToCsvInput
    {
        /// <summary>
        /// Holds the requested sort order; AllowedSorting lists the columns it may name.
        /// </summary>
        public string Sorting { get; set; }

        /// <summary>The columns the export may be sorted by.</summary>
        public IReadOnlyCollection<string> AllowedSorting { get; } = new[]
        {
            "FirstName", "LastName", "Email", "EmployeeId", "DepartmentName", "CompanyName", "ExpireDate"
        };

        /// <summary>
        /// Starts at 5000 rows; any value the caller sets replaces it.
        /// </summary>
        public int MaxRows { get; set; } = 5000;

        public string EncodingName { get; set; }

        /// <summary>
        /// Starts as a comma; a caller may set any other string in its place.
        /// </summary>
        public string Separator { get; set; } = ",";

        public int? TrueFalse { get; set; }

        public string SearchQuery { get; set; }

        /// <summary>The department's id.</summary>
        public int? DepartmentName { get; set; }

        public bool? IsEnabled { get; set; }

        public string Keywords { get; set; }

        public string Company { get; set; }

        public string CompanyContact { get; set; }

        public string CardExpireState { get; set; }

        public int? CardExpireRange { get; set; }

        public DateTime? CardExpireDate { get; set; }

        public int? CDataFilterDateType { get; set; }

        public DateTime? CDataFilterFromDate { get; set; }

        public DateTime? CDataFilterToDate { get; set; }
    }
}
