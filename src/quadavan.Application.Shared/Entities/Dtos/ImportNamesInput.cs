/*
 * Carries a single CsvB64 string as the whole import input.
 */
namespace quadavan.Entities.Dtos
{
    public class ImportNamesInput
    {
        public string CsvB64 { get; set; }
    }
}
