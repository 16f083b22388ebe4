/*
 * Device config sub-types numbered from 1000; default(DeviceConfigSubType) is 0, which names
 * neither.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum DeviceConfigSubType
    {
        CustomSupportCommand = 1000,
        CustomEventCategory = 1001
    }
}
