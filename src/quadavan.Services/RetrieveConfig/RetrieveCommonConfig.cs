/*
 * Pages through a range of configuration records. ExecuteCommandAsync takes the start and end
 * record numbers from the message UIDs and repeats requests until the panel reports the end. It
 * then retrieves entity names and door event flag trigger data. Only a run that fully succeeds
 * prunes the request list and raises the retrieved event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveCommonConfig : RetrieveDoorEventFlagTriggerConfig, IRetrieveCommand
    {
        public RetrieveCommonConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected virtual List<byte> BuildRetrievePayload(int start, int end)
        {
            // The default request is the header byte followed by the start and end record numbers,
            // for example header, 1, 10 for records 1 to 10.
            var buffer = new List<byte>();
            buffer.Add((byte)_header);
            AddRecordNumber(buffer, start);
            AddRecordNumber(buffer, end);
            return buffer;
        }
        protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.ConfigRetrieving, string reason = null)
        {
            // For ESeriesErMaint and DoorReaderGroup ranges, both the retrieving event and the
            // final retrieved event are suppressed, because ExecuteCommandAsync raises its final
            // event through this override.
            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            if (deviceType == DeviceType.ESeriesErMaint || deviceType == DeviceType.DoorReaderGroup)
            {
                return Task.CompletedTask;
            }
            return base.RaiseRetrievingEventAsync(eventCode, reason);
        }

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Success;
            var startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
            var endRec = UidHelper.GetDeviceNumber(_msg.EndUid);
            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            try
            {
                // With NoHeader no request is sent, but erc stays Success, so the cleanup and the
                // retrieved event below still run.
                if (_header != GalbevexProtocol.Header.NoHeader)
                {
                    do
                    {
                        // Create the request payload
                        var requestPayload = BuildRetrievePayload(startRec, endRec);
                        // Each reply reports the last record it handled, and -1 stops paging. For
                        // a range of 1 to 10, a reply of 4 makes the next request 5 to 10, and a
                        // reply of 10 ends the loop.
                        var currentRec = await RetrieveConfigDataAsync(requestPayload);
                        if (currentRec == -1)
                        {
                            break;
                        }
                        startRec = currentRec + 1;
                    } while (startRec <= endRec);

                    var nameHeader = GalbevexProtocol.GetEntityNameHeader(deviceType);
                    if (nameHeader != GalbevexProtocol.Header.NoHeader)
                    {
                        // The door reader relay/name header is only requested on Rio panels.
                        if (nameHeader != GalbevexProtocol.Header.RetrieveDoorReaderRelayDataOrName || _controllerData.Model == PanelModel.Rio)
                        {
                            erc = await RetrieveEntityName(nameHeader);
                        }
                    }

                    if (ErrorCodeHelper.CheckErrorCodeAndContinue(erc))
                    {
                        erc = await RetrieveDoorEventFlagTriggerData();
                    }
                }
            }
            catch (Exception)
            {
                // Any exception becomes RetrieveConfigurationFailed, which also skips the cleanup
                // and the retrieved event.
                erc = ErrorCode.RetrieveConfigurationFailed;
            }
            if (erc == ErrorCode.Success)
            {
                RemoveRequestListNotInPanel();
                await RaiseRetrievingEventAsync(EventCode.ConfigRetrieved, null);
            }
            return erc;
        }
        protected virtual void AddRecordNumber(List<byte> payload, int number)
        {
            // Only the low 8 bits are sent, so record 300 goes out as 44.
            payload.Add((byte)number);
        }
    }
}
