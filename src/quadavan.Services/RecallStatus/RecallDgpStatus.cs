/*
 * Recalls status for the DGP device types in its attributes, then follows up on DGPs marked for a
 * version query. Each DGP status reply holds a DGP number and three bytes: power and trouble
 * flags, output states, and a byte whose bit 7 marks a version query. These become a list of event
 * codes, queued as one multi-status change for the DGP's UID. ExecuteCommandAsync runs the base
 * recall with the complete event skipped. For each DGP in _respondedDgps it then sends a version
 * request and raises the version that comes back. It also asks panel DGPs for a config retrieval,
 * and finally raises a device-startup event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.PanelDGP)]
    [Config(DeviceType.GeneralDGP)]
    [Config(DeviceType.PanelDGPOut)]
    [Config(DeviceType.AlarmZoneDGP)]
    [Config(DeviceType.AlarmZoneDGPOut)]
    [Config(DeviceType.FireZoneDGP)]
    [Config(DeviceType.TriggerZoneDGP)]
    internal class RecallDgpStatus : BaseRecallStatus
    {
        protected readonly List<string> _respondedDgps = [];

        public RecallDgpStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RequestDgpStatus;
            _statusLength = 3;
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            if (TcUtility.GetByte(response, 0) == (byte)GalbevexProtocol.Header.DgpStatus)
            {
                // The DGP number is at index 2, and the three status bytes follow it at indexes 3,
                // 4 and 5.
                var dataIdx = 2;
                var dgpNo = TcUtility.GetByte(response, ref dataIdx);

                var eventCosInfo = new List<EventCode>();

                //first byte - AC Fail
                var data = TcUtility.GetByte(response, ref dataIdx);
                var eventIdx = 0;
                var isACBack = TcUtility.IsBitSet(data, eventIdx++);
                eventCosInfo.Add(isACBack ? EventCode.DGP_AC_BACK : EventCode.DGP_AC_FAIL);
                // The battery bit is read only when AC is back, so an AC fail adds no battery
                // event; eventIdx still moves past bit 1, so the later flags stay at bits 2 to 5.
                if (isACBack)
                    eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx) ? EventCode.DGP_BAT_LOW : EventCode.DGP_BAT_HBACK);
                eventIdx++;
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.DGP_TROUBLE : EventCode.DGP_TROUBLE_BACK);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.AWAITING_TRANSPORT : EventCode.AWAITING_TRANSPORT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.DGP_BAT_OUTPUT_ACTIVE : EventCode.DGP_BAT_OUTPUT_NORMAL);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.DGP_BAT_OUTPUT_FAULT : EventCode.DGP_BAT_OUTPUT_FAULT_CLEAR);

                //second byte - Output State
                data = TcUtility.GetByte(response, ref dataIdx);
                eventIdx = 0;
                // Bits 0 to 7 of the second byte map in order to the eight outputs, each giving an
                // ON or OFF code.
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.AUX_OUT_ON : EventCode.AUX_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.SIREN_OUT_ON : EventCode.SIREN_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.BAT_OUT_ON : EventCode.BAT_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.EXTERNAL_OUT_ON : EventCode.EXTERNAL_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.MAIN_OUT_ON : EventCode.MAIN_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.REM_OUT_ON : EventCode.REM_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.ACCESS_OUT_ON : EventCode.ACCESS_OUT_OFF);
                eventCosInfo.Add(TcUtility.IsBitSet(data, eventIdx++) ? EventCode.STROBE_OUT_ON : EventCode.STROBE_OUT_OFF);

                //third byte - other event
                data = TcUtility.GetByte(response, ref dataIdx);
                var dgpUid = GetDgpUid(dgpNo);

                if (TcUtility.IsBitSet(data, 7)) //if bit 7 then query device version
                {
                    // A DGP is queued for the version request only when this reply also shows AC
                    // back and battery back; a reply without bit 7 adds BASIC_RESPONSE instead.
                    if (eventCosInfo.Contains(EventCode.DGP_AC_BACK) && eventCosInfo.Contains(EventCode.DGP_BAT_HBACK))
                        _respondedDgps.Add(dgpUid);
                }
                else
                    eventCosInfo.Add(EventCode.BASIC_RESPONSE);

                await EventServiceClient.AddMultiStatusChangedToQueue(dgpUid, eventCosInfo, _commsConnection.WorkerId);
            }
        }

        /// <summary>
        /// Reads the DGP number from a raw response at index 2 and builds a generic DGP-type UID,
        /// with no cache lookup.
        /// </summary>
        protected virtual string GetDgpUid(byte[] response)
        {
            var dataIdx = 2;
            var dgpNo = TcUtility.GetByte(response, ref dataIdx);
            return UidHelper.BuildDeviceUid(DeviceType.DGP, _controllerData.Id, dgpNo);
        }

        protected virtual string GetDgpUid(int dgpNo)
        {
            // The cached device type for this controller and number is used, falling back to
            // AlarmZoneDGP when none is stored; e.g. an unknown DGP 4 gets an AlarmZoneDGP UID
            // with number 4.
            var dbDgpType = CachedManager.Instance.GetDbDgpType(_controllerData.Id, dgpNo);
            if (dbDgpType == DeviceType.None)
                dbDgpType = DeviceType.AlarmZoneDGP;

            return UidHelper.BuildDeviceUid(dbDgpType, _controllerData.Id, dgpNo);
        }

        protected virtual List<byte> BuildRequestVersionPacket(string uid)
        {
            //requestVersion
            List<byte> packet = [(byte)GalbevexProtocol.Header.DgpControl, 0x00];
            // The packet starts with the DgpControl header and a zero byte, and the UID's device
            // number addresses the unit shell header.
            var devNo = UidHelper.GetDeviceNumber(uid);
            GalbevexProtocol.AddUnitShellHeader(packet, devNo);
            return packet;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            //although some DGPs arent responding, we still need to raise completed for the device 
            _skipRaisingCompleteEvent = true;
            var erc = await base.ExecuteCommandAsync();

            foreach(var uid in _respondedDgps)
            {
                var packet = BuildRequestVersionPacket(uid);
                var response = await _commsConnection.SendPacketAsync([.. packet]);
                // A version reply is recognised by the header at byte 5, and the product version
                // is a 12-byte name from byte 8. Other replies raise nothing but still reach the
                // panel check below.
                if(TcUtility.GetByte(response, 5) == (byte)GalbevexProtocol.Header.DgpControl_Version)
                {
                    const int offset = 8;
                    var productVersion = TcUtility.GetName(response, offset, 12);
                    var eventCosInfo = new EventCosInfo()
                    {
                        DeviceUid = uid,
                        EventCode = EventCode.EXPANDED_RESPONSE,
                        ControllerId = UidHelper.GetControllerId(uid),
                        EventInfoData = new EventInfoData()
                        { OtherInfo = productVersion }
                    };

                    await EventServiceClient.RaiseEventAsync(eventCosInfo);
                }

                // for some reason, request dgpdata returns a lower version than the firmware version
                // therefore, we fire a config retrieval request for the panel
                if (UidHelper.GetDeviceType(uid) == DeviceType.PanelDGP)
                {
                    // The panel micro UID reuses the DGP's device number; e.g. panel DGP 2 leads
                    // to a config request for panel micro 2.
                    var devNo = UidHelper.GetDeviceNumber(uid);
                    var panelUid = UidHelper.BuildDeviceUid(DeviceType.PanelMicro, _controllerData.Id, devNo);
                    await PanelCommsServiceClient.RetrieveConfigRequestAsync(panelUid);
                }
            }

            // Raised once after all follow-ups, whatever error code the base recall returned.
            await RaiseRequestingEventAsync(EventCode.DEVICE_STARTUP);
            return erc;
        }
    }
}
