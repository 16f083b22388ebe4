/*
 * Carries a single string property, ApiKey, and nothing else.
 */
namespace quadavan.Entities.ExternalAPIs;

public class RegisterApiInput
{
    public string ApiKey { get; set; }
}
