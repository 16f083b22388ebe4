/*
 * Two device-conversion steps; default(ConvertDeviceStep) is Validate.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum ConvertDeviceStep
    {
        Validate = 0,
        Convert = 1,
    }
}
