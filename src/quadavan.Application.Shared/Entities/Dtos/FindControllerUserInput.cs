/*
 * Request inputs: a controller id, user number and raw card data for a user lookup; a single
 * CsvB64 string; and cardholder listings. GetAllCardHoldersInput inherits the 500-row default page
 * size and adds a department filter.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class FindControllerUserInput
    {
        public int ControllerId { get; set; }
        public int UserNumber { get; set; }
        public string RawCardData { get; set; }
    }

    public class ImportNamesInput
    {
        public string CsvB64 { get; set; }
    }

    public class GetAllCardHoldersForExcelInput
    {
        public string Filter { get; set; }
    }

    public class GetAllCardHoldersInput : GetAllCommonsInput
    {
        public int? DepartmentId { get; set; }
    }
}
