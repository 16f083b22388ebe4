/*
 * Recalls the status of DGP units and turns three status bytes per unit into a list of event
 * codes. Units that responded, matched their type and have bit 7 of the third byte set are
 * collected in _respondedDgps. After the base recall, ExecuteCommandAsync asks each collected unit
 * for its firmware version and raises a firmware event when the reply header matches. For input
 * expanders it also requests the ExpanderTest configuration. _skipRaisingCompleteEvent is set
 * before the base call, and DgpStatusRecallCompleted is raised here only after the firmware step.
 */
using quadavan.ServiceCommon.Helpers;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.Keypad)]
    [Config(DeviceType.AddKeypad)]
    [Config(DeviceType.AddKeypadOffset)]
    [Config(DeviceType.InputExpander)]
    [Config(DeviceType.Monitoring)]
    [Config(DeviceType.RF)]
    internal class RecallDgpStatus : BaseRecallStatus
    {
        /// <summary>
        /// Filled by ProcessRecallResponse during the base recall and read afterwards by
        /// ExecuteCommandAsync.
        /// </summary>
        protected readonly List<string> _respondedDgps;

        public RecallDgpStatus(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RecallDgpStatus;
            _statusLength = 3;
            _respondedDgps = new List<string>();
        }

        /// <summary>
        /// Reads the unit number from index 2 and always builds a Dgp-type UID. The int overload
        /// below instead looks the type up in the cache.
        /// </summary>
        protected virtual string GetDgpUid(byte[] response)
        {
            int dgpNo = response.GetByte(2);
            var deviceType = DeviceType.Dgp;
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo);
        }

        protected virtual List<byte> BuildRequestVersionPacket(string uid)
        {
            // The packet starts with these two bytes, then gets the unit shell header addressed to
            // the device number taken from the UID.
            var packet = new List<byte> { 35, 0 };
            var deviceNo = UidHelper.GetDeviceNumber(uid);
            GalbevexProtocol.AddUnitShellHeader(packet, deviceNo);
            return packet;
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            _skipRaisingCompleteEvent = true;
            ErrorCode erc = await base.ExecuteCommandAsync();
            // now retrieve firmware
            foreach (string uid in _respondedDgps)
            {
                var packetToSend = BuildRequestVersionPacket(uid);
                byte[] response = await _commsConnection.SendPacketAsync(packetToSend.ToArray());
                // The reply header type is at index 5; when it matches, a 12-character version is
                // read from index 8.
                byte headerType = response.GetByte(5);
                if (headerType == (byte)GalbevexProtocol.Header.DgpVersion)
                {
                    string firmwareVersion = response.GetName(8, 12);
                    var cosInfo = new EventCosInfo()
                    {
                        DeviceUid = uid,
                        EventCode = EventCode.DeviceFirmwareInformation,
                        ControllerId = UidHelper.GetControllerId(uid),
                        EventInfoData = new EventInfoData()
                        {
                            OtherInfo = firmwareVersion
                        }
                    };
                    await EventServiceClient.RaiseEventAsync(cosInfo);
                }

                // Input expanders get the extra configuration request whether or not the version
                // reply matched.
                if (UidHelper.GetDeviceType(uid) == DeviceType.InputExpander)
                {
                    // retrieve expander status for Inputs
                    var deviceNo = UidHelper.GetDeviceNumber(uid);
                    await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(DeviceType.ExpanderTest, _controllerData.Id, deviceNo));
                }
            }
            await RaiseRequestingEventAsync(EventCode.DgpStatusRecallCompleted);
            return erc;
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            // Only responses whose first byte is 101 are decoded.
            if (response.GetByte(0) != 101)
            {
                return;
            }
            // The unit number is at index 2, followed by the three mask bytes at indexes 3, 4 and
            // 5.
            int j = 2;
            byte unitNo = response.GetByte(ref j);
            var events = new List<EventCode>();

            // present in status mask 1
            int mask = response.GetByte(ref j);
            // Valid
            int i = 0;
            // Bit 0 is the response flag; bit 1 (type mismatch) is checked only when bit 0 is set,
            // and the i++ below skips past it either way.
            bool matched = TcUtility.IsBitSet(mask, i++);
            events.Add(matched ? EventCode.RespondedDgp : EventCode.DidNotRespondDgp);
            if (matched)
            {
                events.Add(TcUtility.IsBitSet(mask, i) ? EventCode.DgpTypeNotMatched : EventCode.DgpTypeMatched);
            }

            // Fault
            i++;
            // Bits 2 to 5 give the fault pairs. For example, a mask of 0x05 yields RespondedDgp,
            // DgpTypeMatched, communication OK, tamper OK, AC restored and battery fault.
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.ControllerDgpCommunicationOk : EventCode.ControllerDgpCommunicationFailed);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.ControllerDgpTamperFault : EventCode.ControllerDgpTamperOk);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.ControllerDgpAcFailed : EventCode.ControllerDgpAcRestored);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.ControllerDgpBatteryRestored : EventCode.ControllerDgpBatteryFault);

            // status bits
            mask = response.GetByte(ref j);
            // Alarms
            i = 0;
            // Each of the eight bits in the second mask selects one event of a pair, from bit 0 up
            // to bit 7.
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.SegasAbort : EventCode.SegasOk);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.KpAuxAlarmRestore : EventCode.KpAuxAlarm);

            // Tampers
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.KpAuxTamperRestore : EventCode.KpAuxTamper);

            // Generic alarms
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.DeviceTamperGenericRecall : EventCode.DeviceTamperGenericActive);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.DeviceTamperOk : EventCode.DeviceTamper);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.DeviceBatteryFailed : EventCode.DeviceBatteryRestored);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.DeviceAlarmRestored : EventCode.DeviceAlarm);
            events.Add(TcUtility.IsBitSet(mask, i++) ? EventCode.ControllerDgpPresentRestored : EventCode.ControllerDgpPresentFault);

            // Only bit 7 of the third mask byte is used.
            mask = response.GetByte(ref j);
            // Uses the int overload, so the UID type comes from the cached DGP type.
            var deviceUid = GetDgpUid(unitNo);

            // With bit 7 set, a unit is queued for the firmware request only if it responded and
            // its type matched. With bit 7 clear, DgpTypeMonitoring is added and the unit is never
            // queued.
            if (TcUtility.IsBitSet(mask, 7))
            {
                if (events.Contains(EventCode.RespondedDgp) && events.Contains(EventCode.DgpTypeMatched))
                {
                    _respondedDgps.Add(deviceUid);
                }
            }
            else
            {
                events.Add(EventCode.DgpTypeMonitoring);
            }

            // All events for the unit are queued together in one call.
            await EventServiceClient.AddMultiStatusChangedToQueue(deviceUid, events);
        }

        protected virtual string GetDgpUid(int dgpNo)
        {
            // Falls back to Keypad when the cache has no known type for this controller and unit.
            var deviceType = CachedManager.Instance.GetDbDgpType(_controllerData.Id, dgpNo);
            if (deviceType == DeviceType.Unknown)
            {
                deviceType = DeviceType.Keypad;
            }
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, dgpNo);
        }
    }
}
