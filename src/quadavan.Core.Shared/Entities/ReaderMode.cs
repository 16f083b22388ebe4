namespace quadavan.Entities
{
    /// <summary>What a reader under a controller does (Device.Mode).</summary>
    public enum ReaderMode : short
    {
        CardReader = 0,
        Logger = 1
    }
}
