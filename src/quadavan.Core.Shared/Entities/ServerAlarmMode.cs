namespace quadavan.Entities
{
    /// <summary>A panel's alarm mode on the server (Device.AlarmMode).</summary>
    public enum ServerAlarmMode
    {
        Disabled = 0,
        Enabled = 1
    }
}
