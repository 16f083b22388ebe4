/*
 * Recalls input status from a controller and turns each reply into events. The base recall class
 * uses the overrides here: one reads the current record number from a request payload, one writes
 * a record number into a request payload, and one reads the start record from a reply.
 * ProcessRecallResponse decodes one reply's flags byte into a multi-status list and a status-code
 * list for the input's uid. It then queues the multi-status list and sends the status-code list to
 * the event service.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.Services.ServiceComms;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.Input)]
class RecallInputStatus : BaseRecallStatus
{
    public RecallInputStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = TecomProtocol.Header.RequestAllInputStatus;
        _statusLength = 1;
        _deviceNumberLength = 2;
    }

    protected override int GetCurrentRecord(byte[] payload) => 
        TcUtility.GetUInt16(payload, 2);

    /// <summary>
    /// Low byte goes first, so record 300 is written as 0x2C then 0x01.
    /// </summary>
    protected override void AddRecordNumber(List<byte> payload, int number)
    {
        payload.Add((byte)number);
        payload.Add((byte)(number >> 8));
    }

    protected override int GetStartRecordNumber(byte[] response) => 
        TcUtility.GetUInt16(response, 7);

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        int n = 0;
        // Only replies whose first byte is 10 are decoded; any other reply is ignored.
        if (TcUtility.GetByte(response, ref n) == 10)
        {
            // This byte is read only to move past it.
            TcUtility.GetByte(response, ref n);

            int number = TcUtility.GetUInt16(response, ref n);
            string uid = UidHelper.BuildDeviceUid(DeviceType.Input, _controllerData.Id, number);
            byte flags = TcUtility.GetByte(response, ref n);
            var multiStates = new List<EventCode>();

            // The low three bits give the alarm state; the values 0, 3 (Sealed) and 6 add nothing
            // in the switch below.
            AlarmStatus alarmState = (AlarmStatus)(flags & 0b0000_0111);

            switch (alarmState)
            {
                case AlarmStatus.Tamper:
                    multiStates.Add(EventCode.Tamper);
                    break;

                case AlarmStatus.LocalAlarm:
                    multiStates.Add(EventCode.LocalAlarmActive);
                    break;

                case AlarmStatus.Active:
                case AlarmStatus.NightHoldup:
                    multiStates.Add(EventCode.InputHoldupAlarm);
                    break;
            }

            // An isolation on or off code is always added, so the queued list is never empty.
            multiStates.Add(alarmState == AlarmStatus.Isolated ?
                EventCode.InputIsolationOn : EventCode.InputIsolationOff);

            // Notify multi-status trouble or alarms
            await EventServiceClient.AddMultiStatusChangedToQueue(uid,
                multiStates, _commsConnection.WorkerId);

            var states = new List<int>();
            // Bits 5 and 6 give the secondary state. For example, flags 0x47 gives alarm state 7
            // (Isolated, so only InputIsolationOn) and secondary state 2 (Active, so status 125).
            InputState secondaryState = (InputState)((flags & 0b0110_0000) >> 5);

            switch (secondaryState)
            {
                case InputState.Sealed:
                    states.Add(126);
                    break;

                case InputState.Short:
                    states.Add(265);
                    break;

                case InputState.Open:
                    states.Add(266);
                    break;

                case InputState.Active:
                    states.Add(125);
                    break;
            }

            await EventServiceClient.UpdateStatusAsync(uid,
                states, _commsConnection.WorkerId);
        }
    }

    /// <summary>
    /// Values run from 0 to 3 in this order, so they match the two-bit field decoded from the
    /// flags.
    /// </summary>
    private enum InputState
    {
        Short,
        Open,
        Active,
        Sealed
    }

    private enum AlarmStatus
    {
        Tamper = 1,
        Active,
        Sealed,
        NightHoldup,
        LocalAlarm,
        Isolated = 7
    }
}
