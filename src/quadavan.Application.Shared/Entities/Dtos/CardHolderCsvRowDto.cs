namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// This DTO is used both when exporting and importing Card Holder data to and from CSV
    /// files. Many of the properties denote the active "inclusion" of the item when 
    /// serializing to CSV. When importing a CSV, missing (i.e. null) items are ignored.
    /// 
    /// Rows are identified by "Employee Id" on import.
    /// </summary>
    public class CardHolderCsvRowDto
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Import identifies rows by this value, so it is the column that links a CSV row to a card
        /// holder.
        /// </summary>
        public string EmployeeId { get; set; }

        /// <summary>
        /// Departments and UAGs travel by name, not id, in the CSV.
        /// </summary>
        public string DepartmentName { get; set; }

        public string UagName { get; set; }

        public string CustomFields { get; set; }
    }
}
