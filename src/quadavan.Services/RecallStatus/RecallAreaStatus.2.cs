/*
 * Recalls area states. Each two-byte status record becomes one event code queued for the area UID,
 * which is built from the controller id and the record number.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.Area)]
    class RecallAreaStatus : BaseRecallStatus
    {
        public RecallAreaStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.RecallAreaStatus;
            _statusLength = 2;
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            if (TcUtility.GetByte(response, 0) == (byte)TecomProtocol.Header.RecallAreaReply)
            { 
                //populate status into an array then handle and decode the data
                int index = 2;
                // The record number is used as the area number.
                byte areaNo = TcUtility.GetByte(response, ref index);
                string uid = UidHelper.BuildDeviceUid(DeviceType.Area, _controllerData.Id, areaNo);

                int areaState = TcUtility.GetUInt16(response, ref index);
                List<EventCode> codes = new List<EventCode>();
                // Bit 8 (disabled) overrides bit 7 (armed). For example, 0x0180 gives AreaDisabled
                // and 0x0080 gives AreaArmed.
                if (TcUtility.IsBitSet(areaState, 8))
                    codes.Add(EventCode.AreaDisabled);
                else
                    codes.Add(TcUtility.IsBitSet(areaState, 7) ? EventCode.AreaArmed : EventCode.AreaDisarmed);

                await EventServiceClient.AddMultiStatusChangedToQueue(uid, codes);
            }

        }
    }
}
