/*
 * Recalls the state of ten communication paths and queues an enabled/isolated and an
 * alarm/return-from-alarm event for each. RetrieveStatusDataAsync picks the request byte and, on
 * NAC models, a shorter status length. ProcessRecallResponse then reads six 16-bit words from
 * index 3 and uses the first, second and fourth as bit masks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus
{
    [Config(DeviceType.CommsFunctionality)]
    internal class RecallCommsPathStatus : BaseRecallStatus
    {
        public RecallCommsPathStatus(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RecallPathStatus;
            _statusLength = 12;
        }

        protected override async Task ProcessRecallResponse(byte[] response)
        {
            if (response.GetByte(0) != (byte)_header)
            {
                return;
            }
            const int intrusionPathsPerComms = 10;
            int j = 3;
            int enabledMask = response.GetUInt16(ref j);
            int normalMask = response.GetUInt16(ref j);
            // Unused words are still read so that j lands on the next word.
            response.GetUInt16(ref j);

            int alarmsMask = response.GetUInt16(ref j);
            response.GetUInt16(ref j);
            response.GetUInt16(ref j);
            if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model))
            {
                // NAC models take the alarm state from the second word instead of the fourth.
                alarmsMask = normalMask;
            }

            // Path i maps to bit i - 1 and to UID number i, e.g. path 1 reads bit 0 of both masks.
            for (int i = 1; i <= intrusionPathsPerComms; i++)
            {
                var events = new List<EventCode>();
                bool enabled = TcUtility.IsBitSet(enabledMask, i - 1);
                bool alarm = TcUtility.IsBitSet(alarmsMask, i - 1);

                events.Add(enabled ? EventCode.PathEnabled : EventCode.PathIsolated);
                events.Add(alarm ? EventCode.PathAlarm : EventCode.PathReturnFromAlarm);

                // Both events for a path are queued in one call, so every path gets exactly two.
                await EventServiceClient.AddMultiStatusChangedToQueue(UidHelper.BuildDeviceUid(DeviceType.CommsFunctionality, _controllerData.Id, i), events);
            }
        }

        protected override Task<int> RetrieveStatusDataAsync(List<byte> payload)
        {
            // The caller's payload is ignored; a fresh one-byte request is built.
            var packet = new List<byte>();
            // Comms Path Status
            if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model))
            {
                packet.Add(15);
                // This changes the field for the instance, so later calls on it keep the length of
                // 6.
                _statusLength = 6;
            }
            else
            {
                packet.Add(16);
            }
            return base.RetrieveStatusDataAsync(packet);
        }

    }
}
