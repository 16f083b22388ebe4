/*
 * Carries one cardholder's name and card fields as plain strings, all null until set.
 */
namespace quadavan.Entities
{
    public class ImportedCardholder
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Nothing here links this value to the three card fields below.
        /// </summary>
        public string RawCardData { get; set; }
        public string CardFormat { get; set; }
        public string SiteCode { get; set; }
        public string CardNumber { get; set; }
    }
}
