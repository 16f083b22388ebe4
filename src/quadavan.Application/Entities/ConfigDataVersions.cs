namespace quadavan.Entities
{
    /// <summary>
    /// Layout versions of the stored UltraSync options record (DeviceConfig.Version); a version 1
    /// record is read with the version 1 parser and upgraded with the version 2 one.
    /// </summary>
    public enum UltrasyncOptionsDataVersion
    {
        Version1 = 1,
        Version2 = 2
    }

    /// <summary>
    /// Layout versions of the stored hold-up record (DeviceConfig.Version).
    /// </summary>
    public enum HoldUpDataVersion
    {
        Version1 = 1,
        Version2 = 2
    }
}
