/*
 * Input for exporting card holders to CSV: a filter string plus one flag per column to include.
 */
namespace quadavan.Entities.Dtos
{
    public partial class ExportCardHoldersToCsvInput
    {
        public string Filter { get; set; }

        /// <summary>
        /// The flags are plain bools, so any column not sent defaults to false and is left out.
        /// </summary>
        public bool IncludeFirstName { get; set; }

        public bool IncludeLastName { get; set; }

        public bool IncludeEmail { get; set; }

        public bool IncludeEmployeeId { get; set; }

        public bool IncludeDepartment { get; set; }

        public bool IncludeCustomFields { get; set; }

        public bool IncludeUag { get; set; }
    }
}
