/*
 * Firmware families numbered by position; Unknown is 0, so an unset value reads as Unknown.
 */
namespace quadavan.DeviceControls;

public enum FirmwareType
{
    Unknown,
    TS1016,
    TS1016LE,
    TS1020,
    TS1001,
    TS1084,
    TS1053,
    TS1054,
    TS1066,
    TS1061,
    TS_CHPLUS,
    TS1016LE_PLUS,
    TS1067,
    TS6000
}
