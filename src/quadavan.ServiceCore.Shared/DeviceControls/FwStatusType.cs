/*
 * Firmware condition, pinned to 0, 1 and 2; an unset value reads as Good.
 */
namespace quadavan.DeviceControls;

public enum FwStatusType
{
    Good = 0,
    Faulty = 1,
    Archived = 2,
}
