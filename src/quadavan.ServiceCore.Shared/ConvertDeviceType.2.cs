/*
 * Conversion target kinds pinned to 0 to 3. The first two names match the choices noted on
 * ActionParameterType.ConversionTargetType.
 */
namespace quadavan.ServiceCore.Shared;

public enum ConvertDeviceType
{
    TS1066 = 0,
    TS1066withDWI = 1,
    TS1067 = 2,
    Discovery = 3,
}
