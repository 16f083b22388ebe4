/*
 * Firmware release stage, pinned to 0, 1 and 2; an unset value reads as Released.
 */
namespace quadavan.DeviceControls;

public enum FwReleaseType
{
    Released=0,
    Pre_Release=1,
    Beta=2,
}
