/*
 * Credential modes a controller accepts, numbered 0 to 3 from PinOnly to CardAndPin.
 */
namespace quadavan.ServiceCore.Shared;

public enum ControllerCredentialType
{
    PinOnly
    , CardOnly
    , CardOrPin
    , CardAndPin
}
