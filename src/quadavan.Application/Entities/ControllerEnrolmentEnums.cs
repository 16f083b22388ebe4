namespace quadavan.Entities
{
    /// <summary>
    /// The two reader buses of a controller; enrolment creates a bus configuration for each.
    /// </summary>
    public enum Bus
    {
        Bus1 = 1,
        Bus2 = 2,
    }

    /// <summary>
    /// The timezone records every enrolled controller is linked to: the 24-hour timezone at address
    /// (and record) 0 and the service timezone at 25, as CreateDefaultConfigurations links them.
    /// </summary>
    public enum Timezone
    {
        Timezone24Hour = 0,
        ServiceTimezone = 25,
    }

    /// <summary>
    /// CredentialGroup.Technology of the credential group every enrolled controller is mapped to
    /// (ActivateSingleController maps the group of technology 16).
    /// </summary>
    public enum CredentialTechnology
    {
        MultiTech = 16,
    }
}
