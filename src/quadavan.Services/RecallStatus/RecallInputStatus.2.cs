/*
 * Decodes recall responses for input devices and turns each one's status byte into event codes and
 * a status list for the event service. The constructor sets the header and field widths the base
 * polling class works with, and the record overrides read and write 2-byte record numbers at fixed
 * offsets. ProcessRecallResponse reads the header, a length byte, a 2-byte device number and one
 * status byte in that order. It then makes two calls: it queues alarm and isolate events, then
 * sends a status update with the input's electrical state.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    /// <summary>
    /// 输入模块 (Input Module) - Recall status polling service
    /// </summary>
    [Config(DeviceType.Input)]
    class RecallInputStatus : BaseRecallStatus
    {
        /// <summary>
        /// The 1-byte status and 2-byte device number set here match the single status byte and the
        /// 2-byte number that ProcessRecallResponse reads.
        /// </summary>
        public RecallInputStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.RECALL_INPUT;
            _statusLength = 1; // Input status is only 1 byte
            _deviceNumberLength = 2; // 2-byte device numbers
        }

        protected override int GetCurrentRecord(byte[] payload)
        {
            // Get 2-byte current record from offset 2
            return TcUtility.GetUInt16(payload, 2);
        }

        /// <summary>
        /// For number 300 (0x012C) this appends 0x2C and then 0x01.
        /// </summary>
        protected override void AddRecordNumber(List<byte> payload, int number)
        {
            // Add 2-byte record number in little-endian
            payload.Add((byte)(number & 0xFF));
            payload.Add((byte)((number >> 8) & 0xFF));
        }

        protected override int GetStartRecordNumber(byte[] response)
        {
            // Get start record number from offset 7
            return TcUtility.GetUInt16(response, 7);
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            int offset = 0;
            var header = TcUtility.GetByte(response, ref offset);
            
            if (header == (byte)TecomProtocol.Response.RECALL_RESPONSE)
            {
                var len = TcUtility.GetByte(response, ref offset);
                var uid = TcUtility.GetUInt16(response, ref offset);
                
                string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Input, _controllerData.Id, uid);
                var status = TcUtility.GetByte(response, ref offset);

                // Process alarm status (bits 0-2)
                var events = new List<EventCode>();
                // Only the low three bits are used, so status 0x43 gives 3 (Sealed). Values 0 and
                // 6 have no case and add no alarm event, and 7 (Isolated) is handled only by the
                // isolate check below.
                var alarm = (AlarmStatus)(status & 0x07);
                switch (alarm)
                {
                    case AlarmStatus.Sealed:
                        events.Add(EventCode.Sealed);
                        break;
                    case AlarmStatus.Tamper:
                        events.Add(EventCode.Tamper);
                        break;
                    case AlarmStatus.LocalAlarm:
                        events.Add(EventCode.LocalAlarm);
                        break;
                    case AlarmStatus.Active:
                    // Active and NightHoldup both raise the same generic alarm event.
                    case AlarmStatus.NightHoldup:
                        events.Add(EventCode.Alarm);
                        break;
                }

                // Process isolate status (alarm status value 7)
                if (alarm == AlarmStatus.Isolated)
                {
                    events.Add(EventCode.Isolating);
                }
                else
                {
                    events.Add(EventCode.Deisolating);
                }

                // The list always holds Isolating or Deisolating plus at most one alarm event, so
                // it is never empty; for 0x43 it is Sealed then Deisolating.
                await EventServiceClient.AddMultiStatusChangedToQueue(deviceUid, events);

                // Process input state (bits 5-6)
                var statusList = new List<int>();
                // Bits 5 and 6 give a value from 0 to 3, and a case below covers each one, so
                // statusList always ends with exactly one entry; 0x43 shifted right by 5 is 2,
                // which maps to Unsealed.
                var state = (InputState)((status >> 5) & 3);
                switch (state)
                {
                    case InputState.Sealed:
                        statusList.Add((int)EventCode.Sealed);
                        break;
                    case InputState.Short:
                        statusList.Add((int)EventCode.DeviceShort);
                        break;
                    case InputState.Open:
                        statusList.Add((int)EventCode.DeviceOpen);
                        break;
                    case InputState.Active:
                        statusList.Add((int)EventCode.Unsealed);
                        break;
                }

                await EventServiceClient.UpdateStatusAsync(deviceUid, statusList);
            }
        }

        /// <summary>
        /// The values are read from the 3-bit field; 0 and 6 have no name.
        /// </summary>
        private enum AlarmStatus
        {
            Tamper = 1,
            Active = 2,
            Sealed = 3,
            NightHoldup = 4,
            LocalAlarm = 5,
            Isolated = 7,
        }

        /// <summary>
        /// Covers all four combinations of bits 5 and 6.
        /// </summary>
        private enum InputState
        {
            Short = 0,
            Open = 1,
            Active = 2,
            Sealed = 3,
        }
    }
}
