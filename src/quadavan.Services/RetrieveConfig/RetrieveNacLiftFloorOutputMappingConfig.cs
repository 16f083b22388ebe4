/*
 * Reads the output mapping of each floor of a NAC lift from the controller and then deletes stored
 * lift output devices listed in _requestList. ExecuteCommandAsync builds one request per batch of
 * floors from the start and end UIDs. RetrieveConfigDataAsync sends each request and returns the
 * next record offset. DecodePacket turns each response into JSON holding one mapped output. _dgpNo
 * decides whether requests get a unit shell header and whether door numbers are rebased to the
 * DGP.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacLiftFloorOutputMappingConfig : RetrieveSubHeaderDeviceConfig
    {
        /// <summary>
        /// A value of 16 means the standard DGP. Any other value adds the unit shell header and
        /// rebases door numbers.
        /// </summary>
        private int _dgpNo = 16; // Default to 16 for standard DGP, liftfloor
        public RetrieveNacLiftFloorOutputMappingConfig(ICommsConnection commsConnection) : base(commsConnection, false)
        {
            _header = Header.NAC_Lift;
            _subHeader = SubHeader.NAC_Lift_Floor_OutputMapping;
        }
        
        public int DgpNumber { set { _dgpNo = value; } }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // Byte 4 of a response is read as the record offset, and DecodePacket acts on it only
            // when it is positive.
            return TcUtility.GetByte(packet, 4);
        }
        
        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_dgpNo != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
            }
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if (_header == Header.INVALID)
            {
                return ErrorCode.TN_INVALID_OPERATION;
            }

            // Get parent UID to see how many Output Mappings
            // 1. Read Lift UID 
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.EndUid);
            // 2. Extract to multiple Floor UID
            int floorNumber = UidHelper.GetDeviceNumber(_msg.StartUid);
            int doorNumber = UidHelper.GetParentNumber(_msg.StartUid);
            // Adjust DoorNumber if NAC DGP - door number will be DGP door number 
            // (e.g. DGP2 - Door22 -> 2)
            if (_dgpNo != 16)
            {
                // Rebases the door so that the DGP's first door, as given by NacStartDoorNo,
                // becomes 1.
                doorNumber = doorNumber - ServiceCoreConsts.NacStartDoorNo(_dgpNo) + 1;
            }
            // The end UID's device number is the upper bound. With start floor 1 and end 8, a
            // returned offset of 3 starts the next request at floor 4. The loop stops once the
            // floor passes 8 or -1 comes back.
            do
            {
                List<byte> packet = new List<byte>();

                packet.Add((byte)_header);
                packet.Add((byte)_subHeader);
                packet.Add((byte)doorNumber);
                packet.Add((byte)floorNumber);
                packet.Add((byte)deviceNumber);

                // Execute command
                int nextRecordOffset = await RetrieveConfigDataAsync(packet);
                if (nextRecordOffset != -1)
                {
                    floorNumber = nextRecordOffset + 1;
                }
                else
                {
                    break;
                }
            } while (floorNumber <= deviceNumber);
            // Runs however the loop ended, and the method then reports TN_OK whatever the
            // responses held.
            await RemoveOutputMappingsNotInPanel();
            return ErrorCode.TN_OK;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // 1232 Lift Floor Result
            NacLiftFloorOutputMappingData data = new NacLiftFloorOutputMappingData();
            NacMappingData mapData = new NacMappingData();
            // Fields are read in order from offset 5: bus address, sub address, then the 16-bit
            // device number at offsets 7 to 8.
            int index = 5;
            mapData.BusAddress = TcUtility.GetByte(packet, ref index);
            mapData.SubAddress = TcUtility.GetByte(packet, ref index);
            mapData.DeviceNumber = TcUtility.GetUInt16(packet, ref index);
            data.MappedOutput = mapData;

            int nextRecordOffset = GetCurrentRecord(packet);
            // Floor record creation happens only for a positive offset and uses byte 3 of the
            // response, adjusted for the DGP.
            if (nextRecordOffset > 0)
            {
                byte floorNumberUid = TcUtility.GetByte(packet, 3);
                CheckAndCreateFloorsRecord(nextRecordOffset, AdjustDoorNumberForNac(_dgpNo, floorNumberUid));
            }
            return JsonSerializer.Serialize(data);
        }

        protected async Task RemoveOutputMappingsNotInPanel()
        {
            int sourceNumber = UidHelper.GetParentNumber(_msg.StartUid);
            int controllerId = UidHelper.GetControllerId(_msg.StartUid);
            // Each entry in _requestList becomes a lift output UID under the start UID's parent
            // and controller. Matching devices are removed and saved in one call, and nothing
            // happens when the list is empty.
            if (_requestList.Count > 0)
            {
                foreach (int index in _requestList)
                {
                    string outputUid = UidHelper.BuildDeviceUid(DeviceType.NAC_LiftOutput, controllerId, sourceNumber, index);
                    _dbContext.Devices.RemoveRange(_dbContext.Devices.Where(x => x.DeviceUid == outputUid));
                }
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
