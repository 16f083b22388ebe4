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
        Acknowledge = 3,
        // Named by the callers (values chosen here).
        Cardholder = 4,
        Create = 5,
        CreateOrUpdate = 6,
        INSERT = 7,
        RegionChange = 8,
        Trunc = 9,
        Update = 10,
        // Other spellings of the members above, named by the callers.
        Add = Added,
        DELETED = Deleted,
        Delete = Deleted,
        Modify = Modified,
    }
}
