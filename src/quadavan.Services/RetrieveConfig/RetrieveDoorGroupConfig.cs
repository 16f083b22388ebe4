/*
 * Retrieves door group configuration and builds, for each door group ID, a list of assigned doors
 * with their timezones, serializing the accumulated group each time a packet is decoded. For
 * non-NAC controllers, ExecuteCommandAsync runs the base retrieval twice, first with ReadOutputs
 * and then with ReadOutputReferences. It sets _logRetrieveComplete before the second run, so only
 * that run's success event is raised. NAC controllers run once, using a ReadOutputFields payload
 * with 16-bit start and end records, 16-bit record numbers in responses and 16-bit timezones.
 * _doorGroupPackets is kept across both runs, so a later packet updates a listed door's timezone
 * instead of adding it again.
 */
using quadavan.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /*For querying Door Group Data, available in the controller at
      Configure->Trigger Groups->Input/Output/Data/Door Groups
      Each retrieved data packet length is long. Due to limitation to the payload embedded in the message,
        we concatenate multiple messages to the entire payload for each Door Id.
      Multiple door reference for each door group.
    */
    [ConfigAttribute(DeviceType.doorGroup)]
    internal class RetrieveDoorGroupConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Keyed by the door group ID in each packet and never cleared, so it accumulates over
        /// every packet and both runs of one instance.
        /// </summary>
        private Dictionary<Int32, DoorGroupData> _doorGroupPackets;
        /// <summary>
        /// Stays false during the first run so that run's success event is suppressed; it is set
        /// true only before the non-NAC second run.
        /// </summary>
        private bool _logRetrieveComplete;

        public RetrieveDoorGroupConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.ReadOutputs;
            _doorGroupPackets = new Dictionary<Int32, DoorGroupData>();
            _logRetrieveComplete = false;
        }

        protected override Task<ErrorCode> RetrieveEntityName(GalbevexProtocol.Header header)
        {
            if(!TcUtility.IsNACModel(_controllerData.Model))
            {
                return base.RetrieveEntityName(GalbevexProtocol.Header.ReadOutputs);
            }

            return Task.FromResult(ErrorCode.None);
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // NAC responses carry a 16-bit record number at offset 3; other models carry a single
            // byte at offset 2.
            int pos = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;
            if (TcUtility.IsNACModel(_controllerData.Model))
                return (int)TcUtility.GetUInt16(packet, ref pos);

            return TcUtility.GetByte(packet, ref pos);
        }
        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            // Example: start 300 and end 301 give the bytes 44, 1, 45, 1 after the header and
            // 0x06, low byte first.
            return TcUtility.IsNACModel(_controllerData.Model) ? 
                new List<byte> { (byte)GalbevexProtocol.Header.ReadOutputFields, 0x06, (byte)start, (byte)(start >> 8), (byte)end, (byte)(end >> 8) } // NAC
                : base.BuildRetrievePayload(start, end);
        }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            //Populate necessary data
            var respRc = await base.ExecuteCommandAsync();

            // NAC models skip the output-references run and return the first result.
            if (!TcUtility.IsNACModel(_controllerData.Model))
            {
                //Send+Receive Output references cfg command
                _header = GalbevexProtocol.Header.ReadOutputReferences;
                _logRetrieveComplete = true;
                respRc = await base.ExecuteCommandAsync();
            }

            return respRc;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // The group ID is read as one byte at offset 2 for both model families.
            int doorGroupId = TcUtility.GetByte(packet, 2);

            if (!_doorGroupPackets.ContainsKey(doorGroupId))
            {
                _doorGroupPackets[doorGroupId] = new DoorGroupData();
                _doorGroupPackets[doorGroupId].AssignedDoors = new List<AssignedItemTimzone>();
            }

            int pos;
            // Example: a length byte of 6 gives 3 entries from offset 3, each a door byte followed
            // by a timezone byte.
            int noOfItems = TcUtility.GetByte(packet, 1) / 2; //each door has two bytes
            pos = 3;
            
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // NAC entries are 3 bytes each, a door byte and a 16-bit timezone, starting at
                // offset 5, with 3 bytes excluded from the count. A length of 12 gives 3 entries.
                noOfItems = (TcUtility.GetByte(packet, 1) - 3) / 3;
                pos = 5;
            }

            for (int i = 0; i < noOfItems; i++)
            {
                byte doorNo = TcUtility.GetByte(packet, ref pos);
                // Looking up the door number first means a repeated door updates its timezone
                // instead of appearing twice.
                var doorTimezone = _doorGroupPackets[doorGroupId].AssignedDoors.FirstOrDefault(x => x.ItemNo == doorNo);

                int timezone = TcUtility.IsNACModel(_controllerData.Model) ? TcUtility.GetUInt16(packet, ref pos) : TcUtility.GetByte(packet, ref pos);
                if (doorTimezone != null)
                {
                    doorTimezone.Timezone = timezone;
                }
                else
                {
                    //Add new door item to the list
                    var item = new AssignedItemTimzone { ItemNo = (int)doorNo, Timezone = timezone };
                    _doorGroupPackets[doorGroupId].AssignedDoors.Add(item);
                }
            }

            // Serializes the whole accumulated group, so the output reflects every packet seen so
            // far for that ID.
            return JsonSerializer.Serialize(_doorGroupPackets[doorGroupId]);
        }

        protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.CConfiguringDevice, string reason = null)
        {
            //Suppress success messages bc retrieval of this message is part of retrieving another message
            if (eventCode == EventCode.CConfigureDeviceSucceeded)
            {
                // Success is reported only on the second run; other event codes always pass
                // through to the base.
                if (_logRetrieveComplete)
                {
                    return base.RaiseRetrievingEventAsync(eventCode, reason);
                }
                else
                {
                    return Task.CompletedTask;
                }
            }

            return base.RaiseRetrievingEventAsync(eventCode, reason);
        }
    }
}
