/*
 * Credential states with explicit values 0–3; Normal, at 0, is the default.
 */
namespace quadavan.ServiceCommon
{

    public enum CredentialStatus
    {
        Normal = 0,
        Void = 1,
        Expired = 2,
        Pending = 3
    }
}
