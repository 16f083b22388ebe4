using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Linq;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// Reads the current status of every existing floor attached to a lift 
    /// by iterating over range from StartUid to EndUid.
    /// </summary>
    [Config(DeviceType.Floor)]
    class RecallFloorStatus : RecallPanelLiftStatus
    {
        public RecallFloorStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            // Floors reuse the lift walk with the floor-status function code.
            _header = TecomProtocol.Header.FunctionCodeFloorStatus;
            // Floor reads raise no door-status request event.
            _skipDoorStatusRequest = true;
        }
    }
}
