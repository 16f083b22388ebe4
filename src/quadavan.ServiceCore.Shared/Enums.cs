namespace quadavan.ServiceCore.Shared;

public enum AccessDeviceType
{
    /// <summary>
    /// All is 0, so an unset value means All.
    /// </summary>
    All,
    DoorsLifts,
    Areas,
    Floors
}

public enum AccessGroupType
{
    /// <summary>
    /// NoFilter is 0, so an unset value means NoFilter.
    /// </summary>
    NoFilter,
    AlarmGroup,
    DoorGroup,
    FloorGroup,
    // Named by the callers (values chosen here).
    None = 4,
    Undefined = 5,
}
