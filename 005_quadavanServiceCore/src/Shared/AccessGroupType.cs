namespace quadavan.ServiceCore.Shared;

public enum AccessGroupType
{
    NoFilter,
    AlarmGroup,
    DoorGroup,
    FloorGroup,
}
