/*
 * Recalls controller-level status. ExecuteCommandAsync replaces the base range loop. It fetches a
 * single record through the shared RetrieveStatusDataAsync, which feeds ProcessRecallResponse,
 * then requests panel device config. On a matching reply it raises a PanelStatusData event
 * carrying the panel name, and it finally raises RecallCompleted. ProcessRecallResponse turns the
 * check reply's flag bits into paired status event codes queued for the controller UID.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.Controller)]
    class ControllerRecallStatus : BaseRecallStatus
    {
        /// <summary>
        /// This is set from StartUid in SetParameterAsync, so that call must come first.
        /// </summary>
        string _controllerUid;

        public ControllerRecallStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.CheckControllerStatus;
            _statusLength = 3;
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);
            _controllerUid = _msg.StartUid;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            List<byte> payload = new List<byte>();
            // Start and end are both 16, so one round asks for one record.
            AddRecordNumber(payload, 16);
            AddRecordNumber(payload, 16);
            // The record number returned here is not used.
            await RetrieveStatusDataAsync(payload);
            // The config request has an empty payload, so its length byte is 0.
            List<byte> packet = new List<byte>
            {
                (byte)TecomProtocol.Header.RetrievePanelDeviceConfig,
                0
            };
            var rspMsg = await SendToController(packet.ToArray());
            // The reply header sits at byte 5 of the raw reply.
            if (TcUtility.GetByte(rspMsg, 5) == (byte)TecomProtocol.Header.PanelDeviceConfigReply)
            {
                string panelName = TcUtility.GetName(rspMsg, 8, 12);
                EventCosInfo ev = new EventCosInfo();
                ev.DeviceUid = _controllerUid;
                ev.EventCode = EventCode.PanelStatusData;
                ev.ControllerId = UidHelper.GetControllerId(_controllerUid);
                ev.EventInfoData = new EventInfoData();
                ev.EventInfoData.OtherInfo = panelName;
                await EventServiceClient.RaiseEventAsync(ev, false);
            }
            await RaiseRequestingEventAsync(EventCode.RecallCompleted);
            // Returns the error code stored by the earlier sends (`_returnErrorCode`).
            return _returnErrorCode;
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            // Byte 0 of a split packet is the header. Status bytes start at byte 3, after the
            // length and record number.
            if (TcUtility.GetByte(response, 0) == (byte) TecomProtocol.Header.CheckControllerReply)
            { 
                //populate status into an array then handle and decode the data
                int index = 3;
                byte panelFlagsB = TcUtility.GetByte(response, ref index);
                List<EventCode> evnCodes = new List<EventCode>();
                // Bit 2 of the first status byte decides online or offline.
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsB, 2) ? EventCode.ControllerOnline : EventCode.ControllerOffline);
                // Each of bits 0 to 7 of the next two bytes picks one of a pair, so every reply
                // queues nine codes.
                int panelFlagsA = TcUtility.GetUInt16(response, ref index);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 0) ? EventCode.PrimaryPowerFaiure : EventCode.PrimaryPowerFaiureRestore);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 1) ? EventCode.DualDCFault : EventCode.DualDCNormal);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 2) ? EventCode.RamChecksumError : EventCode.RamChecksumOk);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 3) ? EventCode.RomChecksumError : EventCode.RomChecksumOk);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 4) ? EventCode.EepromError : EventCode.EepromOk);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 5) ? EventCode.SupervisoryLineFault : EventCode.SupervisoryLineOk);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 6) ? EventCode.CommunicationToPrinterFault : EventCode.CommunicationToPrinterOk);
                evnCodes.Add(TcUtility.IsBitSet(panelFlagsA, 7) ? EventCode.PanelFlashMemoryMaximumStorageCapacityReached : EventCode.PanelFlashMemoryMaximumStorageCapacityNotReached);
                await EventServiceClient.AddMultiStatusChangedToQueue(_controllerUid, evnCodes);
            }

        }
    }
}
