/*
 * Retrieves floor-group configs. Non-NAC models use the base flow, with single-byte record numbers
 * and timezones. For NAC models, each group arrives in segments of up to 32 floors.
 * ExecuteCommandAsync sends BuildNacRetrievePayload requests, and DecodePacket adds each segment's
 * floors to _nacFloorGroupData and advances _currentSegment while segments come back full. When
 * the segment returns to 0, the loop moves to the next record and starts a fresh accumulator.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.FloorGroup)]
    internal class RetrieveFloorGroupConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Search up to 8 pages (to support up to 256 floor groups)
        /// </summary>
        private int _currentSegment;
        /// <summary>
        /// Once _currentSegment is incremented past this value, it wraps back to 0.
        /// </summary>
        private const int _maxSegments = 8;
        /// <summary>
        /// Collects a NAC group's floors across segments; it is reset at the start of each command
        /// and after each completed group.
        /// </summary>
        private FloorGroupData _nacFloorGroupData;

        public RetrieveFloorGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.UserFloorGroup;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // NAC packets hold a 16-bit record number at offset 3; other models hold one byte at
            // offset 2.
            int offset = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;

            return TcUtility.IsNACModel(_controllerData.Model) ?
                TcUtility.GetUInt16(packet, ref offset) :
                TcUtility.GetByte(packet, ref offset, 0);
        }

        private List<byte> BuildNacRetrievePayload(int start, int end)
        {
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // Two fixed leading bytes come first, followed by the segment index, so the panel
                // returns the requested page.
                var payload = new List<byte>()
                {
                    (byte)163,
                    (byte)7,
                    (byte)_currentSegment
                };

                AddRecordNumber(payload, start);
                AddRecordNumber(payload, start >> 8);

                AddRecordNumber(payload, end);
                AddRecordNumber(payload, end >> 8);

                return payload;
            }

            // Non-NAC models fall back to the shared request layout.
            return base.BuildRetrievePayload(start, end);
        }

        protected override string DecodePacket(byte[] packet)
        {
            FloorGroupData _floorGroupData = new FloorGroupData();
            // Byte 1 holds the data length; each non-NAC entry is a floor byte plus a timezone
            // byte, so a length of 64 gives 32 entries.
            int _assignedResponses = TcUtility.GetByte(packet, 1, 0) / 2;
            int offset = 3;

            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // NAC entries have a one-byte floor and a 16-bit timezone after the 16-bit record
                // number, so a length of 99 gives (99 - 3) / 3 = 32 entries starting at offset 5.
                _assignedResponses = (TcUtility.GetByte(packet, 1, 0) - 3) / 3;
                offset = 5;
            }

            _floorGroupData.AssignedFloors = new List<AssignedItemTimzone>();
            for (int i = 0; i < _assignedResponses; i++)
            {
                AssignedItemTimzone _floor = new AssignedItemTimzone
                {
                    ItemNo = TcUtility.GetByte(packet, ref offset, 0)
                };

                _floor.Timezone = TcUtility.IsNACModel(_controllerData.Model) ?
                    TcUtility.GetUInt16(packet, ref offset) :
                    TcUtility.GetByte(packet, ref offset, 0);

                // Entries with floor 0 are skipped; any other floor is recorded and a floor record
                // is ensured for it.
                if (_floor.ItemNo > 0)
                {
                    CheckAndCreateFloorRecord(_floor.ItemNo, 0);
                    _floorGroupData.AssignedFloors.Add(_floor);
                }
            }

            // A full page of 32 entries means more may follow, so the next segment is requested; a
            // shorter page ends the group.
            if (_assignedResponses == 32)
            {
                if (++_currentSegment > _maxSegments)
                {
                    _currentSegment = 0;
                }
            }
            else
            {
                _currentSegment = 0;
            }

            // NAC returns the floors from every segment read so far for this group, not only this
            // packet's.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                foreach (var item in _floorGroupData.AssignedFloors)
                {
                    _nacFloorGroupData.AssignedFloors.Add(item);
                }

                return JsonSerializer.Serialize(_nacFloorGroupData);
            }

            return JsonSerializer.Serialize(_floorGroupData);
        }

        private void InitialiseNacFloorGroup()
        {
            _nacFloorGroupData = new FloorGroupData
            {
                AssignedFloors = new List<AssignedItemTimzone>()
            };
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (!TcUtility.IsNACModel(_controllerData.Model))
            {
                return await base.ExecuteCommandAsync();
            }

            ErrorCode erc = ErrorCode.Success;
            // The record range comes from the device numbers of the message's start and end UIDs.
            int currentRecord = UidHelper.GetDeviceNumber(_msg.StartUid);
            int endRecord = UidHelper.GetDeviceNumber(_msg.EndUid);

            _currentSegment = 0;
            InitialiseNacFloorGroup();

            try
            {
                do
                {
                    List<byte> requestPayload = BuildNacRetrievePayload(currentRecord, endRecord);
                    int actual = await RetrieveConfigDataAsync(requestPayload);

                    // A result of -1 stops the loop without setting an error.
                    if (actual == -1)
                    {
                        break;
                    }

                    // A segment of 0 after decoding means the group is complete, so the next
                    // request moves past the record that was answered. Otherwise the same record
                    // is requested again for its next segment.
                    if (_currentSegment == 0)
                    {
                        currentRecord = actual + 1;
                        InitialiseNacFloorGroup();
                    }
                }
                while (currentRecord <= endRecord);
            }
            catch (Exception)
            {
                // Any exception during the exchange is reported as a device timeout.
                erc = ErrorCode.DeviceTimeout;
            }

            // Only a successful run prunes requested items that were not found and raises the done
            // event.
            if (erc == ErrorCode.Success)
            {
                RemoveRequestListNotInPanel();
                await RaiseRetrievingEventAsync(EventCode.UserFloorGroupConfigDone);
            }

            return erc;
        }
    }
}
