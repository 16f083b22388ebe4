/*
 * Holds two counts: cardholder API entries and third-party API entries.
 */
namespace quadavan.Entities.Dtos
{
    public class ApiCountsDto
    {
        public int CardholderApiCount { get; set; }
        public int ThirdPartyApiCount { get; set; }
    }
}
