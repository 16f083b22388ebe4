/*
 * Retrieves floor group configuration from a controller, with a separate path for NAC models. For
 * other models, ExecuteCommandAsync defers to the base class, and DecodePacket turns each reply
 * into JSON of floor and timezone pairs. For NAC models, ExecuteCommandAsync loops over the
 * requested record range and builds payloads that carry _currentSegment. DecodePacket advances
 * that segment after a full reply and adds floors to _nacFloorGroupData, which the loop resets
 * whenever the segment returns to zero. The loop resets both the segment and the collected data
 * before its first request.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.Communication;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.FloorGroup)]
    class RetrieveFloorGroupConfig : RetrieveCommonConfig
    {
        public RetrieveFloorGroupConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = TecomProtocol.Header.TC_GET_AREA_RESP;
        }

        

        protected override int GetCurrentRecord(byte[] packet)
        {
            // NAC replies carry the record number as a 16-bit value at the NAC data start, while
            // other models carry one byte at the TC data start.
            int index = TcUtility.IsNACModel(_controllerData.Model) ? TecomProtocol.NACmsg.NAC_DATA_START : TecomProtocol.TCmsg.TC_DATA_START;
            if (TcUtility.IsNACModel(_controllerData.Model))
                return TcUtility.GetUInt16(packet, ref index);
            else
                return TcUtility.GetByte(packet, ref index);
        }

        private List<byte> BuildNacRetrievePayload(int start, int end)
        {
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                var payload = new List<byte>
                {
                    0xA3,  //retrieve
                    0x07, // floor group
                    (byte)_currentSegment
                };
                // Start and end each go in as the value and then the value shifted right by 8, low
                // part first.
                AddRecordNumber(payload, start);
                AddRecordNumber(payload, start >> 8);
                AddRecordNumber(payload, end);
                AddRecordNumber(payload, end >> 8);
                return payload;
            }
            else
                return BuildRetrievePayload(start, end);
        }

        protected override string DecodePacket(byte[] packet)
        {
            FloorGroupData data = new FloorGroupData();


            // Each non-NAC entry is a floor byte plus a timezone byte, so a byte count of 64 gives
            // 32 entries.
            int noOfItems = (TcUtility.GetByte(packet, TecomProtocol.TCmsg.BYTECOUNT_INDEX) / 2);
            int index = TecomProtocol.TCmsg.TC_DATA_START;

            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // Each NAC entry is a floor byte plus a 16-bit timezone, after 3 leading bytes, so
                // a byte count of 99 gives (99-3)/3 = 32 entries.
                noOfItems = (TcUtility.GetByte(packet, TecomProtocol.TCmsg.BYTECOUNT_INDEX) - 3) / 3;
                index = TecomProtocol.NACmsg.NAC_DATA_START;
            }

            data.AssignedFloors = new List<AssignedItemTimzone>();
            for (int i = 0; i < noOfItems; i++)
            {
                AssignedItemTimzone area = new AssignedItemTimzone
                {
                    ItemNo = TcUtility.GetByte(packet, ref index)
                };
                area.Timezone = TcUtility.IsNACModel(_controllerData.Model) ? (int)TcUtility.GetUInt16(packet, ref index) : TcUtility.GetByte(packet, ref index);
                // Entries with floor 0 are skipped, but index has already moved past them, so
                // later entries still line up.
                if (area.ItemNo > 0)
                {
                    CheckAndCreateFloorRecord(area.ItemNo);
                    data.AssignedFloors.Add(area);
                }
            }

            // Exactly 32 entries is treated as a full segment that may have more to follow. At
            // segment 8 the increment gives 9, which is above _maxSegments, so the segment wraps
            // to 0.
            if (noOfItems == 32)
            {
                if (++_currentSegment > _maxSegments)
                    _currentSegment = 0;
            }
            else
            {
                _currentSegment = 0;
            }
            if (!TcUtility.IsNACModel(_controllerData.Model))
                return JsonSerializer.Serialize<FloorGroupData>(data);
            else
            {
                // NAC replies accumulate across segments, so each return holds every floor
                // gathered since the last reset.
                foreach (var item in data.AssignedFloors)
                    _nacFloorGroupData.AssignedFloors.Add(item);
                return JsonSerializer.Serialize<FloorGroupData>(_nacFloorGroupData);
            }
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
                return await base.ExecuteCommandAsync();

            
            ErrorCode erc = ErrorCode.OK;

            // Both ends of the range come from the message UIDs as device numbers, and the loop
            // runs while current is no greater than endRec.
            int current = UidHelper.GetDeviceNumber(_msg.StartUid);
            int endRec = UidHelper.GetDeviceNumber(_msg.EndUid);
            _currentSegment = 0;
            
            InitialiseNacFloorGroup();
            

            try
            {
                do
                {
                    List<byte> payload = BuildNacRetrievePayload(current, endRec);

                    int rec = await RetrieveConfigDataAsync(payload);
                    // A record of -1 ends the loop early, and the method still reports OK.
                    if (rec == -1)
                        break;
                    else if (_currentSegment == 0)
                    {
                        // The next request starts after the returned record only once DecodePacket
                        // has reset the segment to 0, which happens after a short reply or a wrap.
                        // Otherwise the same range is requested again with the next segment.
                        current = rec + 1;
                        InitialiseNacFloorGroup();
                    }


                } while (current <= endRec);



            }
            catch (Exception)
            {
                // Any exception skips the completion steps below and is reported as invalid
                // controller data.
                erc = ErrorCode.CONTROLLER_RESPONSE_INVALID_DATA;
            }



            if (erc == ErrorCode.OK)
            {
                RemoveRequestListNotInPanel();

                await RaiseRetrievingEventAsync(EventCode.RetrieveCompleted);
            }

            return erc;
        }



        #region Fields

        /// <summary>
        /// Segment index sent in each NAC request. It is changed by DecodePacket and read by the
        /// loop in ExecuteCommandAsync.
        /// </summary>
        private int _currentSegment = 0;
        private const int _maxSegments = 8;
        private FloorGroupData _nacFloorGroupData;
        #endregion
    }
}
