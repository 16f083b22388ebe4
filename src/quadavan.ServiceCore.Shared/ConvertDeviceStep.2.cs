/*
 * The two stages of a device conversion: Validate at 0 and Convert at 1.
 */
namespace quadavan.ServiceCore.Shared;

public enum ConvertDeviceStep
{
    Validate,
    Convert,
}
