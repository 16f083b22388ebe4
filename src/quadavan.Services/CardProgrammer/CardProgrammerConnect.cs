/*
 * Carries a single settable API key string and has no other members.
 */
namespace quadavan.CardProgrammer
{
    public class CardProgrammerConnect
    {
        public string ApiKey { get; set; }
    }
}
