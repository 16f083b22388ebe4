/*
 * Config sub-types with explicit codes 1000 and 1001.
 */
namespace quadavan.ServiceCommon
{
    public enum DeviceConfigSubType
    {
        CustomSupportCommand = 1000,
        CustomEventCategory = 1001
    }
}
