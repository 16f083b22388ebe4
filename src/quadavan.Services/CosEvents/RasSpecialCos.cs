/*
 * Handles RAS events whose packets carry the DGP at byte 17 and the device at byte 18. They are
 * reported as coming from "system user" instead of a user taken from the packet, and otherwise
 * reuse RasCos.GetEventCosInfo unchanged.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    [EventAttribute(CosType.RasSpecialCosFitterSwitchClosed, EventCode.FitterSwitchClosed)]
    [EventAttribute(CosType.RasInvalidTokenInitialisation, EventCode.InvalidTokenInitialisation)]
    [EventAttribute(CosType.RasOperationInvalidForSubscription, EventCode.OperationInvalidForSubscription)]
    [EventAttribute(CosType.RasOperationInvalidForToken, EventCode.OperationInvalidForToken)]
    [EventAttribute(CosType.RasRemoteAccountSetup, EventCode.RemoteAccountSetup)]
    internal class RasSpecialCos : RasCos
    {
        public RasSpecialCos(EventCode eventCode) : base(eventCode)
        {
            
        }

        /// <summary>
        /// Sets fixed user text and does no user lookup from the packet.
        /// </summary>
        protected override void AddUserInfo(int controllerId, byte[] cosPacket)
        {
            _eventCosInfo.EventInfoData.UserInfo = "system user";
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var deviceNo = cosPacket[18];
            byte dgpNumber = cosPacket[17];
            return Task.FromResult(GetEventCosInfo(controllerId, dgpNumber, deviceNo, cosPacket));
        }
    }

}
