/*
 * Device kinds with fixed, non-contiguous ids; no member is 0, so the default names no kind.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum ThirtPartyDeviceType
    {
        Controller = 1,
        CommsHardware = 8,
        Dvr = 155,        
        Area = 2,
        Ras = 4,
        Lift = 43,
        Door = 42,
        Input = 3,
        Dgp = 47,
        Relay = 5,
        AutomationZone = 6,
        CommsPath = 7
    }
}
