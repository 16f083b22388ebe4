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
        Pending = 3,
        // Named by the callers (values chosen here).
        Active = 4,
        Deleted = 5,
        Disabled = 6,
        Idle = 7,
        Inactive = 8,
        Processing = 9,
        Suspended = 10,
        Terminated = 11,
        Valid = 12,
        // Other spellings of the members above, named by the callers.
        Delete = Deleted,
    }
}
