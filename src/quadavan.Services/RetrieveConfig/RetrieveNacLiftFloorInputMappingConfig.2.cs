/*
 * Reads the lift floor input mappings of one controller group with a sequential request loop that
 * resumes after each record. Each reply is decoded into the mapped input's bus, sub-address and
 * device number as JSON. Once the loop ends, every number still in the base class's _requestList
 * has its input device row deleted. Group 16 needs neither a shell header nor renumbering, and any
 * other group is set through DgpNumber before ExecuteCommandAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;


namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacLiftFloorInputMappingConfig : RetrieveSubHeaderDeviceConfig
    {
        private int _dgpNo = 16;

        public RetrieveNacLiftFloorInputMappingConfig(ICommsConnection commsConnection)
            : base(commsConnection, false)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_INPUT_MAPPING;
            _subHeader = GalbevexProtocol.SubHeader.LIFT_FLOOR_GET_MAPPING_INFO;
        }

        public int DgpNumber { set { _dgpNo = value; } }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number sits at byte offset 4 of each response.
            return TcUtility.GetByte(packet, 4, 0x00);
        }

        protected override void AddUnitShellHeader(List<byte> packet)
        {
            if (_dgpNo != 16)
                GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int iRet;

            // Issue #91208
            if (_header == GalbevexProtocol.Header.UNKNOWN)
                return ErrorCode.INVALID_COMMAND;

            // Start and end device numbers are cast to bytes in the request, so values above 255
            // wrap.
            var iToRec = UidHelper.GetDeviceNumber(_msg.EndUid);
            int iCurDev = UidHelper.GetDeviceNumber(_msg.StartUid);

            int iCurDgp = UidHelper.GetParentNumber(_msg.StartUid);
            // Rebases the panel group number inside the unit. With _dgpNo 3 the base is 25, so a
            // parent number of 27 becomes 3.
            if (_dgpNo != 16)
                iCurDgp = iCurDgp - ((_dgpNo - 1) * 4 + 17) + 1;

            // The do-while sends at least one request, even for an empty or reversed range.
            do
            {
                var commandBytes = new List<byte>();
                commandBytes.Add((byte)_header);
                commandBytes.Add((byte)_subHeader);
                commandBytes.Add((byte)iCurDgp);
                commandBytes.Add((byte)iCurDev);
                commandBytes.Add((byte)iToRec);
                // -1 stops the loop. Otherwise the result is the last record received, and the
                // next request starts one past it.
                iRet = await RetrieveConfigDataAsync(commandBytes);
                if (iRet == -1)
                    break;

                iCurDev = iRet + 1; // Get Next Device
            }
            while (iCurDev <= iToRec);

            // Stale inputs are removed even after an early stop.
            await RemoveInputMappingsNotInPanel();

            return ErrorCode.SUCCESS;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            var inputMappingData = new NacLiftFloorInputMappingData();
            var mappingData = new NacMappingData();

            // Offset 4 holds the record number, so the mapping starts at 5 with bus, sub-address
            // and a 16-bit device number.
            int index = 5;
            mappingData.BusAddress = TcUtility.GetByte(packet, ref index, 0x00);
            mappingData.SubAddress = TcUtility.GetByte(packet, ref index, 0x00);
            mappingData.DeviceNumber = TcUtility.GetUInt16(packet, ref index);

            inputMappingData.MappedInput = mappingData;

            return JsonSerializer.Serialize(inputMappingData);
        }

        protected async Task RemoveInputMappingsNotInPanel()
        {
            // The UID uses the raw parent number from StartUid, not the rebased one.
            var iDgpId = UidHelper.GetParentNumber(_msg.StartUid);
            var iControllerId = UidHelper.GetControllerId(_msg.StartUid);
            // An empty list skips both the removal and the save.
            if (_requestList.Count > 0)
            {
                foreach (int iReqId in _requestList)
                {
                    var inputUid = UidHelper.BuildDeviceUid(DeviceType.INPUT, iControllerId, iDgpId, iReqId);
                    _dbContext.Devices.RemoveRange(_dbContext.Devices.Where(x => x.DeviceUid == inputUid));
                }
                // The removals for all listed numbers are committed in a single save.
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
