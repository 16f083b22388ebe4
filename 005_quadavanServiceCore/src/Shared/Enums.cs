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
    FloorGroup
}
