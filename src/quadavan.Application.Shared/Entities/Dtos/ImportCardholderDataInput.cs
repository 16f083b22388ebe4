/*
 * Carries the CsvB64 string and a DefaultDepartmentId for a card holder import.
 */
namespace quadavan.Entities.Dtos
{
    public class ImportCardholderDataInput
    {
        public string CsvB64 { get; set; }

        public int DefaultDepartmentId {get; set;}
    }
}
