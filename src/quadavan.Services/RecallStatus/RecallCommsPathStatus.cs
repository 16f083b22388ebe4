/*
 * Recalls expansion path status and turns it into status changes for each path. A NAC model asks
 * for fresh data with a six-byte status length, and other models ask for cached data. Six 16-bit
 * words are read from index 3. The first word gives the short or normal bits and the fourth the
 * open or close bits, and both events are queued for each path UID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.RecallStatus;

[Config(DeviceType.Path)]
internal class RecallCommsPathStatus : BaseRecallStatus
{
    public RecallCommsPathStatus(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = GalbevexProtocol.Header.PathStatus;
        _statusLength = 12;
    }

    protected override async Task ProcessRecallResponse(byte[] response)
    {
        if (TcUtility.GetByte(response, 0) == (byte)GalbevexProtocol.Header.PathStatus)
        {
            int index = 3;
            var path1 = TcUtility.GetUInt16(response, ref index);
            var path2 = TcUtility.GetUInt16(response, ref index);
            var path3 = TcUtility.GetUInt16(response, ref index);
            var path4 = TcUtility.GetUInt16(response, ref index);
            var path5 = TcUtility.GetUInt16(response, ref index);
            var path6 = TcUtility.GetUInt16(response, ref index);

            // On NAC models the open or close bits come from the second word instead of the
            // fourth.
            if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model))
                path4 = path2;

            // Paths are numbered 1 to 10, and path i reads bit i-1 of each word; e.g. path 3 uses
            // bit 2.
            for (int i = 1; i <= 4 + 6; i++)
            {
                var paths = new List<EventCode>();

                var j = i - 1;

                paths.Add(TcUtility.IsBitSet(path1, j) ? EventCode.EXP_PATH_NORMAL : EventCode.EXP_PATH_SHORT);
                paths.Add(TcUtility.IsBitSet(path4, j) ? EventCode.EXP_PATH_OPEN : EventCode.EXP_PATH_CLOSE);

                var expansion = UidHelper.BuildDeviceUid(DeviceType.Path, _controllerData.Id, i);
                await EventServiceClient.AddMultiStatusChangedToQueue(expansion, paths, _commsConnection.WorkerId);
            }
        }
    }

    protected override Task<int> RetrieveStatusDataAsync(List<byte> payload)
    {
        List<byte> data = [];
        if (TcUtility.IsNACModel(_commsConnection.GetConnectionInfo().Model))
        {
            data.Add((byte)GpuStatus.FreshData);
            // The NAC request uses a status length of 6 in place of the constructor's 12; the
            // cached branch leaves the field as it is.
            _statusLength = 6;
        }
        else
            data.Add((byte)GpuStatus.Cached);

        return base.RetrieveStatusDataAsync(data);
    }
}
