/*
 * Recalls building automation states at five status bytes per record. It reduces the on time and
 * dimmer level in each record to a single on or off report queued for that point's UID.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.BuildingAutomation)]
    class RecallAutomationStatus : BaseRecallStatus
    {
        public RecallAutomationStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.RecallAutomationStatus;
            _statusLength = 5;
        }

        int ConvertToPercentage(int value)
        {
            // Scales 0..255 to a rounded 0..100. For example, 255 gives 100 and 128 gives 50.
            return (int)((float)value * 100.0 / 255.0 + 0.5);
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            if (TcUtility.GetByte(response, 0) == (byte)TecomProtocol.Header.RecallAutomationReply)
            {
                //populate status into an array then handle and decode the data
                int index = 2;
                byte autoNo = TcUtility.GetByte(response, ref index);
                string uid = UidHelper.BuildDeviceUid(DeviceType.BuildingAutomation, _controllerData.Id, autoNo);
            
                // The on time is read as signed 16 bits, and the dimmer level follows it.
                short  onTime = TcUtility.GetInt16(response, ref index);
                int dimmerLevel = TcUtility.GetInt16(response,ref index);
                dimmerLevel = ConvertToPercentage(dimmerLevel);
                List<EventCode> codes = new List<EventCode>();
                // A positive on time reports ON. Otherwise only a full 100 percent dimmer level
                // reports ON, and every other level reports OFF.
                if (onTime > 0)
                    codes.Add(EventCode.CosONReport);
                else if (dimmerLevel > 0)
                    codes.Add((dimmerLevel == 100 ? EventCode.CosONReport : EventCode.CosOFFReport));
                else
                    codes.Add(EventCode.CosOFFReport);

                await EventServiceClient.AddMultiStatusChangedToQueue(uid, codes);
            }

        }
    }
}
