/*
 * Drives range-based configuration retrieval for a span of UIDs. ExecuteCommandAsync requests
 * records from the start UID's device number to the end UID's, building one payload per batch with
 * BuildRetrievePayload. It then may fetch entity names and door event flag trigger data.
 * Subclasses set _header in their constructors and may override the payload and the record-number
 * encoding. Only a fully successful run prunes the request list and raises a Submit event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveCommonConfig : RetrieveDoorEventFlagTriggerConfig, IRetrieveCommand
    {
        public RetrieveCommonConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected virtual List<byte> BuildRetrievePayload(int start, int end)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)_header);
            AddRecordNumber(payload, start);
            AddRecordNumber(payload, end);

            return payload;
        }

        /// <summary>
        /// Retrieving events are skipped for CardDB and PinDB, judged by the device type of the
        /// start UID.
        /// </summary>
        protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.Execute,
            string reason = null)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            if (deviceType != DeviceType.CardDB && deviceType != DeviceType.PinDB)
            {
                return base.RaiseRetrievingEventAsync(eventCode, reason);
            }
            return Task.CompletedTask;
        }

        public virtual async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = ErrorCode.Success;
            int i = UidHelper.GetDeviceNumber(_msg.StartUid);
            int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);
            DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            try
            {
                // With NoHeader nothing is fetched, yet erc stays Success, so pruning and Submit
                // still happen.
                if (_header != Header.NoHeader)
                {
                    do
                    {
                        List<byte> payload = BuildRetrievePayload(i, endRec);
                        // Returns the highest record received, or -1 to stop, and the next batch
                        // starts after it. For example, range 1–20 with a reply up to 8 next asks
                        // for 9–20. The do-while sends at least one request even when the start is
                        // past the end.
                        int layoutHighestRec = await RetrieveConfigDataAsync(payload);
                        if (layoutHighestRec == -1)
                        {
                            break;
                        }
                        i = layoutHighestRec + 1;
                    } while (i <= endRec);

                    Header entityNameHeader = GalbevexProtocol.GetEntityNameHeader(deviceType);
                    if (entityNameHeader != Header.NoHeader)
                    {
                        // Output names are fetched only on ACM8 panels; other entity name headers
                        // are always fetched.
                        if (entityNameHeader != Header.GetOutputName || _controllerData.Model == PanelModel.ACM8)
                        {
                            erc = await RetrieveEntityName(entityNameHeader);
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
                // Any exception becomes UnableToRetrieve, which skips pruning and Submit.
                erc = ErrorCode.UnableToRetrieve;
            }

            if (erc == ErrorCode.Success)
            {
                RemoveRequestListNotInPanel();
                await RaiseRetrievingEventAsync(EventCode.Submit);
            }

            return erc;
        }

        /// <summary>
        /// The default keeps only the low 8 bits, so record 300 is sent as 44.
        /// </summary>
        protected virtual void AddRecordNumber(List<byte> payload, int number)
        {
            payload.Add((byte)number);
        }
    }
}
