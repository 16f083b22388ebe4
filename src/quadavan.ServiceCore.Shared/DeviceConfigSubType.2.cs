/*
 * Sub-type codes pinned to 1000 and 1001.
 */
namespace quadavan.ServiceCore.Shared;

public enum DeviceConfigSubType
{
    CustomSupportCommand = 1000,
    CustomEventCategory = 1001,
}
