namespace quadavan.Entities
{
    /// <summary>A panel's HT mode on the server (Device.HTMode).</summary>
    public enum ServerHTMode
    {
        Disabled = 0,
        Enabled = 1
    }
}
