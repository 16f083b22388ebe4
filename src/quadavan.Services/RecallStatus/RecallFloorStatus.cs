/*
 * Sets up floor status recall on the panel lift recall path, giving it the floor status request
 * header and setting the door status request skip flag before any command runs.
 */
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.Services.ServiceComms;

namespace quadavan.Services.RecallStatus;

/// <summary>
/// Class reuses RecallPanelLiftStatus functionalities to request floor status.
/// </summary>
[Config(DeviceType.Floor)]
class RecallFloorStatus : RecallPanelLiftStatus
{
    public RecallFloorStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = TecomProtocol.Header.FloorStatusRequest;
        _skipDoorStatusRequest = true;
    }
}
