using System.Collections.Generic;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.Ras)]
    internal class RecallRasStatus : BaseRecallStatus
    {
        /// <summary>
        /// Filled while the status replies are processed, then read after the base recall to send
        /// version requests.
        /// </summary>
        protected readonly List<string> _respondedRases; //Hosts that have responded because of feature request
        protected bool _skipEncryptionCheck;
        
        public RecallRasStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _skipEncryptionCheck = false;
            _header = GalbevexProtocol.Header.RasUnitStatusRequest;
            _statusLength = 1;
            _respondedRases = new List<string>();
        }
        
        /// <summary>
        /// Creates command to mobile device version request.
        /// </summary>
        protected virtual List<byte> BuildRequestVersionPacket(string uid)
        {
            // The request holds the header byte and a zero byte, then the unit shell header for
            // the RAS number.
            var cmd = new List<byte>() { (int)GalbevexProtocol.Header.SenderNodeCosSoftwareRequest, 0x00 };
            var rasNo = UidHelper.GetDeviceNumber(uid);
            GalbevexProtocol.AddRasUnitShellHeader(cmd, rasNo);

            return cmd;
        }

        public override async System.Threading.Tasks.Task<ErrorCode> ExecuteCommandAsync()
        {
            //Stop base class raising stutus for each unit, so we can notify all rases afterwards.
            _skipRaisingCompleteEvent = true;
            // The base recall must finish first because it fills the responded list that the loop
            // below reads.
            var erc = await base.ExecuteCommandAsync();

            //Request mobile device versions of any hosts that have responded because q'd feature state was not 0.
            foreach (var uid in _respondedRases)
            {
                var cmd = BuildRequestVersionPacket(uid);
                // Requests are sent one at a time. A reply with any other header raises no event.
                var response = await SendToController(cmd.ToArray());

                //RAS Unit Version Return
                if (response.GetByte(5, 0) == (int)GalbevexProtocol.Header.SenderNodeCosSoftwareStatus)
                {
                    var version = response.GetName(8, 12);

                    var ei = new EventCosInfo();
                    ei.DeviceUid = uid;
                    ei.EventCode = EventCode.RasMobileDeviceUpdateAvailable;
                    ei.ControllerId = UidHelper.GetControllerId(uid);
                    ei.EventInfoData = new EventInfoData();
                    ei.EventInfoData.OtherInfo = version;

                    await Api.EventServiceClient.RaiseEventAsync(ei, priority: 90); //Use latest event format to write EventTime
                }
            }

            //Raise Completed status event for all units for this wrapper instance.
            await RaiseRequestingEventAsync(EventCode.StatusRequestComplete);
            return erc;
        }
        /// <summary>
        /// Get a RAS uid
        /// </summary>
        protected virtual string GetRasUid(int rasNo)
        {
            return UidHelper.BuildDeviceUid(DeviceType.Ras, _controllerData.Id, rasNo);
        }

        protected override async System.Threading.Tasks.Task ProcessRecallResponse(byte[] response)
        {
            //Unit status request
            if (response.GetByte(0, 0) == (int)GalbevexProtocol.Header.RasUnitStatusReturn)
            {
                // Byte 2 holds the RAS number and byte 3 the status bits.
                int offset = 2; //Skip header
                byte rasNo = response.GetByte(ref offset, 0);
                var rasUid = GetRasUid(rasNo);
                byte rasStatus = response.GetByte(ref offset, 0);
                List<EventCode> rasFlags = new List<EventCode>();
                var rasOnline = TcUtility.IsBitSet(rasStatus, 0);
                
                rasFlags.Add(rasOnline ? EventCode.RasOnLine : EventCode.RasOffLine); //Online - must be first
                if (rasOnline)
                    rasFlags.Add(TcUtility.IsBitSet(rasStatus, 1) ? EventCode.RasCallInProgress : EventCode.RasCallCancel); //In Call
                rasFlags.Add(TcUtility.IsBitSet(rasStatus, 2) ? EventCode.RasInputShorted : EventCode.RasInputOpen); //Tampered
                rasFlags.Add(TcUtility.IsBitSet(rasStatus, 3) ? EventCode.RasVoiceActive : EventCode.RasContactActive); //Hands Free
                rasFlags.Add(TcUtility.IsBitSet(rasStatus, 4) ? EventCode.RasInCommunication : EventCode.RasNotCommunicating); //Comms Active             
                
                //Only check RAS version if RAS is comunicating
                if (rasFlags.Contains(EventCode.RasInCommunication) || _skipEncryptionCheck)
                {
                    //If comms active add version to responded list.
                    if (rasFlags.Contains(EventCode.RasOnLine) && rasFlags.Contains(EventCode.RasCallCancel))
                    {
                        _respondedRases.Add(rasUid);
                    }
                }
                else
                {
                    rasFlags.Add(EventCode.RasMobileDeviceTransmittingUnencrypted);
                }

                // Replies with any other header are ignored and not passed to the base class.
                await Api.EventServiceClient.AddMultiStatusChangedToQueue(rasUid, rasFlags, _commsConnection.WorkerId);
            }
        }
    }
}
