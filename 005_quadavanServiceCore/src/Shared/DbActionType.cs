namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(DbActionType) is Added, so an unset value reads as Added.
    /// </summary>
    public enum DbActionType
    {
        Added = 0,
        Modified = 1,
        Deleted = 2,
        Acknowledge = 3
    }
}
