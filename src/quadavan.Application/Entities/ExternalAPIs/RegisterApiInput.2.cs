/*
 * Carries a single API key string supplied by the caller.
 */
namespace quadavan.Entities.ExternalAPIs
{
    public class RegisterApiInput
    {
        public string ApiKey { get; set; }
    }
}
