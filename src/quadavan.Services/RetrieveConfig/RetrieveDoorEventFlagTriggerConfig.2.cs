/*
 * Retrieves panel entity names and, when enabled, door event flag trigger records. After the base
 * name update, a Controller or Reader name is also copied onto the CP device with the same record
 * number, and the event cache for that device is cleared. RetrieveName gates name retrieval.
 * RetrieveEventFlagTrigger gates a loop that requests record ranges through the graph command and
 * passes each decoded record to UpdateDoorEventFlagTriggerData, which does nothing here.
 */
namespace quadavan.Services.RetrieveConfig;

using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCommon.Utilities;
using quadavan.ServiceCore.Api;

using static quadavan.ServiceCore.Shared.TecomProtocol;

// Not using the [Config(DeviceType.DoorEventFlagTrigger)] because it's not selected on Discovery
// This is used to retrieve the entity names only

class RetrieveDoorEventFlagTriggerConfig : RetrieveBaseConfig
{
    /// <summary>
    /// RetrieveName starts true in the constructor; RetrieveEventFlagTrigger starts false, so the
    /// record loop runs only when a caller sets it.
    /// </summary>
    public bool RetrieveName { get; set; }
    public bool RetrieveEventFlagTrigger { get; set; }

    public RetrieveDoorEventFlagTriggerConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        RetrieveName = true;
    }

    protected override async Task UpdateEntityName(byte[] packet, int recordNo)
    {
        await base.UpdateEntityName(packet, recordNo);

        var deviceType = GetDeviceType(packet);
        if (deviceType == DeviceType.Controller || deviceType == DeviceType.Reader)
        {
            // Date 3 Oct 2014: No entity name for door
            // Try to get the door(control point 0) first for DIP/RIM/NAC
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.CP, _controllerData.Id, recordNo);
            var device = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
            if (device != null)
            {
                // The name text starts at offset 3, and its length is the byte at offset 2.
                var name = TcUtility.GetName(packet, 3, packet[2]);
                if (IsNameDifferent(device.Name, name))
                {
                    device.Name = name;
                    _dbContext.Devices.Update(device);
                    _dbContext.SaveChanges();
                    // The cache is cleared only after a changed name has been saved.
                    await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                }
            }
        }
    }

    protected override Task<ErrorCode> RetrieveEntityName(Header header)
    {
        if (!RetrieveName)
            return Task.FromResult(ErrorCode.OK);

        return base.RetrieveEntityName(header);
    }

    protected virtual async Task<ErrorCode> RetrieveDoorEventFlagTriggerData()
    {
        var erc = ErrorCode.OK;

        if (RetrieveEventFlagTrigger && !TcUtility.IsNACModel(_controllerData.Model)) // don't config on NAC
        {
            // Record numbers come from the device numbers of the start and end UIDs.
            var startRec = UidHelper.GetDeviceNumber(_msg.StartUid);
            var endRec = UidHelper.GetDeviceNumber(_msg.EndUid);

            // Adjust the record number for RIM
            if (UidHelper.GetDeviceType(_msg.StartUid) == DeviceType.EventFlagTrigger)
            {
                var recordOffset = endRec - startRec;

                var porigin = UidHelper.GetParentNumber(_msg.StartUid);
                if (porigin != Panel.PANEL)
                {
                    // Under a parent other than the panel, each parent owns a block of four
                    // records starting at 17. For example, parent 2 with records 1 to 3 gives
                    // startRec (1*4)+17+0 = 21 and endRec 21+2 = 23.
                    startRec = ((porigin - 1) * 4) + 17 + (startRec - 1);
                    endRec = startRec + recordOffset;
                }
            }

            byte[] response;

            do
            {
                var payload = new List<byte>();
                // Each record number is sent as a single byte, inside a graph command packet that
                // is prefixed with the payload length.
                payload.Add((byte)Header.Retrieve_Event_Flag_Trigger);
                payload.Add((byte)startRec);
                payload.Add((byte)endRec);

                var packet = new List<byte>();
                packet.Add((byte)Header.GRAPH_COMMAND_CFG);
                packet.Add((byte)payload.Count);
                packet.AddRange(payload);

                // Send the command and retrieve the records
                response = await SendToController(packet.ToArray());
                if (response != null)
                {
                    // Each parsed packet sets startRec to its own record number at offset 2, and
                    // the increment below then moves one past the last record received. For
                    // example, asking for 21 to 23 and getting 21 and 22 leads to a next request
                    // for 23 to 23. An empty parse ends the loop with OK.
                    var packets = ParseResponsePacket(response);
                    if (packets.Count <= 0)
                        break;

                    packets.ForEach(item =>
                    {
                        startRec = TcUtility.GetByte(item, 2);
                        var doorEventFlagTri = DecodeDoorEventFlagTriggerPacket(item, startRec);
                        UpdateDoorEventFlagTriggerData(doorEventFlagTri, startRec);
                    });

                    // Move to the first record of the next iteration
                    startRec++;
                }
                else
                {
                    // A null response stops the loop and reports failure, even if earlier ranges
                    // succeeded.
                    erc = ErrorCode.RETRIEVE_CONFIG_FAILED;
                    break;
                }

            } while (startRec <= endRec);
        }

        return erc;
    }

    protected virtual DoorEventFlagTriggerData DecodeDoorEventFlagTriggerPacket(byte[] packet, int recordNo)
    {
        var doorEventFlagTriggerData = new DoorEventFlagTriggerData();
        // Decoding needs at least 7 bytes and a length byte at offset 1 whose value plus 2 fits
        // the packet. Otherwise default data is returned. Fields: flag at 3, active time at 4 to
        // 5, camera at 6.
        if (packet.Length > 6 && packet[1] + 2 <= packet.Length)
        {
            var index = 3;
            doorEventFlagTriggerData.DoorEventFlag = TcUtility.GetByte(packet, ref index);
            doorEventFlagTriggerData.ActiveTime = TcUtility.GetUInt16(packet, ref index);
            doorEventFlagTriggerData.PreferredCamera = TcUtility.GetByte(packet, ref index);
        }

        return doorEventFlagTriggerData;
    }

    /// <summary>
    /// Does nothing here, so decoded records are discarded unless a subclass overrides it.
    /// </summary>
    protected virtual void UpdateDoorEventFlagTriggerData(DoorEventFlagTriggerData doorEventFlagTrigerData, int recordNo)
    { }
}
