/*
 * Device kinds for conversion, numbered by position from TS1066 at 0.
 */
namespace quadavan.ServiceCommon
{
    public enum ConvertDeviceType
    {
        TS1066,
        TS1066withDWI,
        TS1067,
        Discovery
    }
}
