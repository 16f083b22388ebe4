/*
 * Credential modes numbered by position: PinOnly 0 through CardAndPin 3.
 */
namespace quadavan.ServiceCommon
{
    public enum ControllerCredentialType
    {
        PinOnly,
        CardOnly,
        CardOrPin,
        CardAndPin
    }
}
