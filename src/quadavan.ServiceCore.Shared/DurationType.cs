namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(DurationType) is CustomRange. Hours to Years are numbered 1 to 5 in order of
    /// increasing unit length.
    /// </summary>
    public enum DurationType
    {
        CustomRange = 0,
        Hours = 1,
        Days = 2,
        Weeks = 3,
        Months = 4,
        Years = 5,
        // Named by the callers (values chosen here).
        Custom = 6,
        None = 7,
        Today = 8,
    }
}
