/*
 * Sends a floor group's configuration to a controller, or deletes it there, choosing the wire
 * format by whether the node is a NAC model. An update reads the first non-deleted device matching
 * the message UID with its config row, then deserializes and encodes the JSON floor list. NAC
 * panels get the floors in numbered segment frames under the NAC config header. Other controllers
 * get one floor group frame, followed by the group name once that frame succeeds.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;
using quadavan.Entities;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.FloorGroup)]
class SendFloorGroupConfig : SendNacBaseConfig
{
    public SendFloorGroupConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    /// <summary>
    /// Any command other than Update is treated as a delete of the device named in the message.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var erc = ErrorCode.NoError;
        if (_msg.ConfigCommand == ConfigCommand.Update)
        {
            erc = await QueryAndSendFloorGroup();
        }
        else
        {
            erc = await SendDeleteConfig(_msg.DeviceUid);
        }

        return erc;
    }

    /// <summary>
    /// NAC panels take a delete addressed by the floor group sub-header and the device number from
    /// the UID; other models use the inherited delete.
    /// </summary>
    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        ErrorCode erc;
        if (TcUtility.IsNACModel(_nodeType))
        {
            erc = await SendNacDeleteCommand(GalbevexProtocol.SubHeader.FloorGroup, UidHelper.GetDeviceNumber(deviceUid));
        }
        else
        {
            erc = await base.SendDeleteConfig(deviceUid);
        }

        return erc;
    }


    private async Task<ErrorCode> QueryAndSendFloorGroup()
    {
        var erc = ErrorCode.NoError;
        var groupInfo = await _dbContext.Devices.Join(_dbContext.DeviceConfigs,
                dev => dev.Id,
                cfg => cfg.DeviceId,
                (dev, cfg) => new { dev, cfg })
            .Where(e => e.dev.DeviceUid == _msg.DeviceUid && e.dev.IsDeleted != true)
            .Select(e => new { Name = e.dev.Name, SubType = e.cfg.SubType, ConfigData = e.cfg.ConfigData })
            .FirstOrDefaultAsync();

        // A missing device, empty config data or JSON that deserializes to null all fall through
        // and return NoError without sending anything.
        if (groupInfo != null && !string.IsNullOrEmpty(groupInfo.ConfigData))
        {
            var data = JsonSerializer.Deserialize<FloorGroupData>(groupInfo.ConfigData);
            if (data != null)
            {
                var payload = new List<byte>();
                var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                if (TcUtility.IsNACModel(_nodeType))
                {
                    payload.Add((byte)SubPacketType.SubHeader);
                    payload.Add((byte)deviceNo);
                    payload.Add((byte)(deviceNo >> 8));
                }
                else
                {
                    payload.Add((byte)deviceNo);
                }

                var floorTimeZones = new List<byte>();
                // NAC entries are three bytes each: floor number, then the timezone low and high
                // bytes. For other models, each floor numbered within FloorGroupMaxFloors is
                // written straight after the device number as the floor number and the timezone
                // low byte, and higher floors are dropped.
                foreach (var tz in data.AssignedFloors)
                {
                    if (TcUtility.IsNACModel(_nodeType))
                    {
                        floorTimeZones.Add((byte)tz.ItemNo);
                        floorTimeZones.Add((byte)tz.Timezone);
                        floorTimeZones.Add((byte)(tz.Timezone >> 8));
                    }
                    else
                    {
                        if (tz.ItemNo <= GalbevexProtocol.FloorGroupMaxFloors)
                        {
                            payload.Add((byte)tz.ItemNo);
                            payload.Add((byte)tz.Timezone);
                        }
                    }
                }

                if (TcUtility.IsNACModel(_nodeType))
                {
                    // Break floors into 32-floor chunks (32 floors * 3 bytes = 96 bytes/frame).
                    const int maxFloorTzBytesPerFrame = 96;
                    var segmentNo = 0;
                    // A do-while sends at least one frame, so an empty floor list still sends a
                    // frame holding only the four header bytes. Example: 70 floors give 210 bytes,
                    // sent as frames of 96, 96 and 18 bytes with segment numbers 0, 1 and 2. The
                    // loop stops at the first send error, and that error is returned.
                    do
                    {
                        payload.Clear();
                        payload.Add((byte)GalbevexProtocol.SubHeader.FloorGroup);
                        payload.Add((byte)deviceNo);
                        payload.Add((byte)(deviceNo >> 8));
                        payload.Add((byte)segmentNo++);

                        if (floorTimeZones.Count > maxFloorTzBytesPerFrame)
                            payload.AddRange(floorTimeZones.GetRange(0, maxFloorTzBytesPerFrame));
                        else
                            payload.AddRange(floorTimeZones);

                        erc = await SendPayload(GalbevexProtocol.Header.CmdNacConfig, payload);

                        if (floorTimeZones.Count > maxFloorTzBytesPerFrame)
                            floorTimeZones.RemoveRange(0, maxFloorTzBytesPerFrame);
                        else
                            floorTimeZones.Clear();
                    } while (floorTimeZones.Count > 0 && erc == ErrorCode.NoError);
                }
                else
                {
                    erc = await SendPayload(GalbevexProtocol.Header.CmdFloorGroup, payload);

                    // The name is only sent after the configuration frame succeeds, and its own
                    // result is not folded into the returned code.
                    if (erc == ErrorCode.NoError)
                    {
                        await SendEntityNameAsync(_msg.DeviceUid, groupInfo.Name);
                    }
                }
            }
        }

        return erc;
    }

    protected override int GetNacRecordSize()
    {
        return GalbevexProtocol.GroupRecordLength;
    }
}
