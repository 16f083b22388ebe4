/*
 * Retrieves lift floor output mappings from a panel record by record, then deletes stored
 * floor-output devices whose numbers remain in _requestList. ExecuteCommandAsync sends requests
 * carrying the current and end record numbers taken from the message UIDs. The base
 * RetrieveConfigDataAsync passes each reply to DecodePacket, which serializes the mapped output
 * location and, when a record number is present, has the base class create floor records. A
 * DgpNumber other than 16 makes request building and decoding translate parent numbers for a sub
 * unit.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacLiftFloorOutputMappingConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacLiftFloorOutputMappingConfig(ICommsConnection commsConnection) : base(commsConnection, false)
    {
        _header = GalbevexProtocol.Header.LIFT_CONFIGURATION_HEADER;
        _subHeader = GalbevexProtocol.SubHeader.LIFT_CONFIGURATION_NAC_MAPPING;
    }

    /// <summary>
    /// 16 is the default and means no sub unit; any other value enables the unit-shell header and
    /// the parent number translation below.
    /// </summary>
    private int _dgpNo = 16;
    public int DgpNumber { set => _dgpNo = value; }

    protected override int GetCurrentRecord(byte[] packet)
    {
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
        if (_header == GalbevexProtocol.Header.NONE)
        {
            return ErrorCode.DEVICE_UID_ENTERYPOINT_INVALID;
        }

        // Initial settings from the StartUid
        int currentRecordCount = 0;
        int endIndex = UidHelper.GetDeviceNumber(_msg.EndUid);
        int doorLift = UidHelper.GetDeviceNumber(_msg.StartUid);
        int dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);

        if (_dgpNo != 16)
        {
            // Maps the parent number to a position within the sub unit, where each unit spans four
            // numbers starting at 17: with _dgpNo 2 and parent 21, 21 - (1*4+17) + 1 gives 1.
            dgpNumber = (dgpNumber - ((_dgpNo - 1) * 4 + 17)) + 1;
        }

        do
        {
            List<byte> packet =
            [
                (byte)_header,
                (byte)_subHeader,
                (byte)dgpNumber,
                (byte)doorLift,
                (byte)endIndex
            ];

            // Call the base retrieval helper for each record
            currentRecordCount = await RetrieveConfigDataAsync(packet);
            if (currentRecordCount != -1)
            {
                // A reply returns the last record it covered, so the next request starts after it:
                // with records 1 to 8 and a reply of 4, the next request asks from 5. A result of
                // -1 stops the loop, and the do-while sends one request even when start exceeds
                // end.
                doorLift = currentRecordCount + 1;
            }
            else break;

        } while (doorLift <= endIndex);

        await RemoveOutputMappingsNotInPanel();

        return ErrorCode.SUCCESS;
    }

    protected override string DecodePacket(byte[] packet)
    {
        NacLiftFloorOutputMappingData nacLiftFloorOutputMappingData = new()
        {
            MappedOutput = new()
            {
                BusAddress = TcUtility.GetByte(packet, 5),
                SubAddress = TcUtility.GetByte(packet, 6),
                DeviceNumber = TcUtility.GetUInt16(packet, 7),
            }
        };

        // After decoding the packet
        // Call the method to create the floor records for the specified count
        int recordCnt = GetCurrentRecord(packet);
        if (recordCnt > 0 && !string.IsNullOrEmpty(_msg.StartUid))
        {
            byte toDoorLift = TcUtility.GetByte(packet, 3);
            int dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
            if (_dgpNo != 16)
            {
                dgpNumber = AdjustDoorNumberForNac(_dgpNo, toDoorLift);
            }
            CheckAndCreateFloorsRecord(recordCnt, dgpNumber);
        }

        return JsonSerializer.Serialize(nacLiftFloorOutputMappingData);
    }

    protected async Task RemoveOutputMappingsNotInPanel()
    {
        int dgpNumber = UidHelper.GetParentNumber(_msg.StartUid);
        int controllerId = UidHelper.GetControllerId(_msg.StartUid);
        // Each number left in _requestList has its device row removed under the unadjusted
        // StartUid parent number; changes are saved once, and nothing is saved for an empty list.
        if (_requestList.Count > 0)
        {
            foreach (var number in _requestList)
            {
                var outputUid = UidHelper.BuildDeviceUid(DeviceType.DGP_TYPE_NAC_LIFT_FLOOR_OUTPUT,
                                 controllerId,
                                 dgpNumber, number);
                _dbContext.Devices.RemoveRange(
                    _dbContext.Devices.Where(x => x.DeviceUid == outputUid));
            }
            await _dbContext.SaveChangesAsync();
        }
    }
}
