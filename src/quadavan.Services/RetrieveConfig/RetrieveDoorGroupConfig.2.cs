/*
 * Retrieves door group configuration, collecting each group's doors across reply packets. On
 * non-NAC models ExecuteCommandAsync runs two passes, DOOR_GROUP_CFG and then DOOR_GROUP_LIST_CFG,
 * and the retrieved-info event is raised only during the second. NAC models use a single pass with
 * the NAC list command, 16-bit record numbers and three-byte door entries. Door lists are kept per
 * group in _doorGroupPackets, so a later packet for the same group updates timezones or adds
 * doors, and each returned JSON holds every door seen so far for that group.
 */
namespace quadavan.Services.RetrieveConfig;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

[Config(DeviceType.DG)]
class RetrieveDoorGroupConfig : RetrieveCommonConfig
{
    /// <summary>
    /// Shared by both passes and never cleared, so the second pass adds to the door lists from the
    /// first.
    /// </summary>
    Dictionary<int, DoorGroupData> _doorGroupPackets;
    bool _logRetrieveComplete;

    public RetrieveDoorGroupConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.DOOR_GROUP_CFG;
        _doorGroupPackets = new Dictionary<int, DoorGroupData>();
        _logRetrieveComplete = false;
    }

    protected override Task<ErrorCode> RetrieveEntityName(Header header)
    {
        // Names are always requested with DOOR_GROUP_CFG, whatever header is passed; NAC models
        // skip name retrieval.
        if (!TcUtility.IsNACModel(_controllerData.Model))
            return base.RetrieveEntityName(Header.DOOR_GROUP_CFG);
        return Task.FromResult(ErrorCode.OK);
    }

    protected override int GetCurrentRecord(byte[] packet)
    {
        // All bytes can be 0. So for all cases no additional flags are passed
        var index = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;
        // On NAC the record number is the 16-bit value at offsets 3 to 4; otherwise it is the byte
        // at offset 2.
        return TcUtility.IsNACModel(_controllerData.Model) ? TcUtility.GetUInt16(packet, ref index) : TcUtility.GetByte(packet, ref index);
    }

    protected override List<byte> BuildRetrievePayload(int start, int end)
    {
        if (TcUtility.IsNACModel(_controllerData.Model))
        {
            // On NAC, start and end are sent low byte first; for example, 300 becomes 0x2C, 0x01.
            return
            [
                (byte)Header.NAC_LIST_CMD,
                (byte)SubCommands.Retrieve_DEVICE_LIST,
                (byte)start,
                (byte)(start >> 8),
                (byte)end,
                (byte)(end >> 8)
            ];
        }

        return base.BuildRetrievePayload(start, end);
    }

    public async override Task<ErrorCode> ExecuteCommandAsync()
    {
        var retVal = await base.ExecuteCommandAsync();
        // After pulling up data, pull out the list of user-selectable options
        if (!TcUtility.IsNACModel(_controllerData.Model))
        {
            // Switching _header makes the base repeat retrieval with the list header. The second
            // pass's result replaces the first one's.
            _header = Header.DOOR_GROUP_LIST_CFG;
            _logRetrieveComplete = true; // Log retrieve complete only for the last pass
            retVal = await base.ExecuteCommandAsync();
        }

        return retVal;
    }

  protected override string DecodePacket(byte[] packet)
  {
    // The group key is the byte at offset 2, defaulting to 0.
    var rawId = TcUtility.GetByte(packet, 2, 0);

    if (!_doorGroupPackets.ContainsKey(rawId))
    {
      _doorGroupPackets[rawId] = new DoorGroupData();
      _doorGroupPackets[rawId].AssignedDoors = new List<AssignedItemTimzone>();
    }

    // On non-NAC models each door takes two bytes (number, then one-byte timezone) from offset 3,
    // so a length byte of 8 gives 4 doors. On NAC the count is (length - 3) / 3 from offset 5, so
    // a length of 12 gives 3 doors.
    var numRecords = TcUtility.GetByte(packet, 1, 0) / 2;
    var index = 3; // Where the data starts
    if (TcUtility.IsNACModel(_controllerData.Model))
    {
      // On NAC, each door is 3 bytes: doorNum and the 2 byte timezone
      numRecords = (TcUtility.GetByte(packet, 1, 0) - 3) / 3;
      index = 5;
    }

    for (var i = 0; i < numRecords; i++)
    {
      var doorNo = TcUtility.GetByte(packet, ref index, 0);
      // A door already listed keeps one entry and only has its timezone overwritten.
      var existingAssignedItem = _doorGroupPackets[rawId].AssignedDoors.FirstOrDefault(x => x.ItemNo == doorNo);

      var timeZone = TcUtility.IsNACModel(_controllerData.Model)
        ? TcUtility.GetUInt16(packet, ref index)
        : TcUtility.GetByte(packet, ref index, 0);
      if (existingAssignedItem is not null)
        existingAssignedItem.Timezone = timeZone;
      else
      {
        var assignedItem = new AssignedItemTimzone()
        {
          ItemNo = doorNo,
          Timezone = timeZone
        };

        _doorGroupPackets[rawId].AssignedDoors.Add(assignedItem);
      }
    }

    return JsonSerializer.Serialize(_doorGroupPackets[rawId]);
  }

    protected override Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.INF_PANEL_RETRIEVING_INFO, string reason = null)
    {
        if (eventCode == EventCode.INF_PANEL_RETRIEVED_INFO)
        {
            // The completion event passes only once _logRetrieveComplete is set, and only
            // ExecuteCommandAsync sets it, for non-NAC models.
            return _logRetrieveComplete ? base.RaiseRetrievingEventAsync(eventCode, reason) : Task.CompletedTask;
        }

        return base.RaiseRetrievingEventAsync(eventCode, reason);
    }
}
