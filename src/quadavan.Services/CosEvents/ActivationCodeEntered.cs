/*
 * Two handlers for communications-path events, both built on PathSpecialCos and both filling the
 * shared _eventCosInfo. The UltraSync handler reads DGP, parent DGP and device numbers from bytes
 * 16 to 18, runs DoCosInfo, then turns the status byte at 13 into text. The redial handler lets
 * the base parser fill the common fields, then adds the redial count from byte 15.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    [EventAttribute(CosType.CommsPathUltraSync, EventCode.CommsPathUltraSyncActivated)]
    class CommsPathUltraSyncEvent : PathSpecialCos
    {
        public CommsPathUltraSyncEvent(EventCode eventCode) : base(eventCode)
        {
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var dgpNumber = TcUtility.GetByte(cosPacket, 16);
            // Byte 17 goes into the inherited _parentDgp field rather than a local, and is set
            // before DoCosInfo runs.
            _parentDgp = TcUtility.GetByte(cosPacket, 17);
            var deviceNo = TcUtility.GetByte(cosPacket, 18);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket); 

            var networkStatus = TcUtility.GetByte(cosPacket, 13);

            var networkStatusText = "Not defined";

            // Any status byte other than 1 to 4, including 0, keeps the "Not defined" text.
            switch (networkStatus)
            {
                case 1:
                    networkStatusText = "Connected to UltraSync server";
                    break;
                case 2:
                    networkStatusText = "Registered";
                    break;
                case 3:
                    networkStatusText = "Connected to UltraSync server in non-provisioned mode";
                    break;
                case 4:
                    networkStatusText = "Connection attempt via radio in non-provisioned mode was rejected";
                    break;
            }

            // OtherInfo is overwritten, not appended to, so earlier text in it is replaced.
            _eventCosInfo.EventInfoData.OtherInfo = $"- {networkStatusText}";
            return Task.FromResult(_eventCosInfo);
        }
    }


    [EventAttribute(CosType.CommsPathRedial, EventCode.CommsPathRedialAttempt1Fail)]
    class CommsPathRedialEvent : PathSpecialCos
    {
        public CommsPathRedialEvent(EventCode eventCode) : base(eventCode)
        {
        }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            base.ParseCosInfoAsync(controllerId, cosPacket);
      
            var redialNo = TcUtility.GetByte(cosPacket, 15);

            // Replaces whatever OtherInfo the base parse left, giving for example "- redial # 2".
            _eventCosInfo.EventInfoData.OtherInfo = $"- redial # {redialNo}";

            return Task.FromResult(_eventCosInfo);
        }
    }


}
