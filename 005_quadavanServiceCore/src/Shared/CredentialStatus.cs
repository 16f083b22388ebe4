namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(CredentialStatus) is Normal, so an unset value reads as Normal.
    /// </summary>
    public enum CredentialStatus
    {
        Normal = 0,
        Void = 1,
        Expired = 2,
        Pending = 3
    }
}
