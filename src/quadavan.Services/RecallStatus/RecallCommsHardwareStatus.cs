/*
 * Recalls the status of one comms hardware expander, picked by the device number of the start UID
 * in the retrieve message. NAC models and expander numbers of 1 or below return success without
 * running the base flow. Otherwise the base flow runs and addresses the unit shell header by
 * expander number. A reply with the comms hardware header is read as a length-prefixed name and
 * raised as an expanded-response event for that expander's UID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.CommsHardware)]
internal class RecallCommsHardwareStatus : BaseRecallStatus
{
    private int _currentExpander; // keep track of expander to do retrieval on

    public RecallCommsHardwareStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.CommsHardwareStatus;
        _statusLength = 34;
    }

    public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
    {
        await base.SetParameterAsync(msg);
        _currentExpander = UidHelper.GetDeviceNumber(_msg.StartUid);
    }

    public override Task<ErrorCode> ExecuteCommandAsync()
    {
        if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model)
            || _currentExpander <= 1)
            return Task.FromResult(ErrorCode.Success);

        return base.ExecuteCommandAsync();
    }

    protected override void AddUnitShellHeader(List<byte> packet)
    {
        // Expander 1 maps to GpuType.CH itself and each higher expander to the following value;
        // e.g. expander 3 gives CH + 2.
        GalbevexProtocol.AddUnitShellHeader(packet, (int)GpuType.CH + _currentExpander - 1);
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        if (TcUtility.GetByte(response, 0) == (byte)GalbevexProtocol.Header.CommsHardwareStatus)
        {
            var dataIdx = 3;
            // The name length is read from index 3, moving dataIdx on so GetName starts at the
            // first name byte.
            var length = TcUtility.GetByte(response, ref dataIdx);
            var name = TcUtility.GetName(response, dataIdx, length);
            var uid = UidHelper.BuildDeviceUid(DeviceType.CommsHardware, _controllerData.Id, _currentExpander);
            EventCosInfo eventCosInfo = new()
            {
                DeviceUid = uid,
                EventCode = EventCode.EXPANDED_RESPONSE,
                ControllerId = _controllerData.Id,
                EventInfoData = new EventInfoData()
                { OtherInfo = name }
            };

            await EventServiceClient.RaiseEventAsync(eventCosInfo);
        }
    }

    protected override async Task<int> RetrieveStatusDataAsync(List<byte> payload)
    {
        // The payload's first byte replaces the current expander, so header building and response
        // handling then use this expander.
        _currentExpander = payload.ElementAt(0);
        using var db = quadavanServiceDbContext.CreateDbContext();
        var device = db.Devices
            .FirstOrDefault(x => x.DeviceUid == UidHelper.BuildDeviceUid(DeviceType.CommsHardware, _controllerData.Id, _currentExpander));

        // Only the query status byte goes to the base; the incoming payload is not forwarded.
        List<byte> data = [(byte)GpuStatus.Query];
        await base.RetrieveStatusDataAsync(data);

        return _currentExpander;
    }
}
