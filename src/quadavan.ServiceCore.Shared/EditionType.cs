namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Editions are numbered Lite 0, Standard 1, Advanced 2. default(EditionType) is EditionLite.
    /// </summary>
    public enum EditionType
    {
        EditionLite = 0,
        EditionStandard = 1,
        EditionAdvanced = 2,
        Unlimited = 3,
        // Named by the callers (values chosen here).
        Standard = 4,
    }
}
