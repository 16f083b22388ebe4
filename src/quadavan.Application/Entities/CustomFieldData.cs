/*
 * Holds two independent string values; each stays null until assigned.
 */
namespace quadavan.Entities
{
    public class CustomFieldData
    {
        public string Property1 { get; set; }
        public string Property2 { get; set; }
    }
}
