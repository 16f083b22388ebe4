namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// PinOnly is 0 here but 16 in CardTechnology, so a cast between the two does not keep the
    /// meaning.
    /// </summary>
    public enum ControllerCredentialType
    {
        PinOnly = 0,
        CardOnly = 1,
        CardOrPin = 2,
        CardAndPin = 3,
        // Named by the callers (values chosen here).
        CSN = 4,
        None = 5,
        PIN = 6,
        PhoneCredential = 7,
    }
}
