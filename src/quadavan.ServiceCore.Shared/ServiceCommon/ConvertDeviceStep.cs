/*
 * Two conversion steps numbered by position: Validate 0, Convert 1.
 */
namespace quadavan.ServiceCommon
{
    public enum ConvertDeviceStep
    {
        Validate,
        Convert
    }
}
