/*
 * Credential states by position; Normal is 0, so an unset status reads as Normal.
 */
namespace quadavan.ServiceCore.Shared;

public enum CredentialStatus
{
    Normal
    , Void
    , Expired
    , Pending
}
