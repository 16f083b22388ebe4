/*
 * Handles device types that carry only a name (Reader10, Reader3, Blank1). It sends no config data
 * request. For each name reply it creates or renames the matching non-deleted Device row under
 * this controller, then clears that device's cache through the event service.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Reader10)]
[Config(DeviceType.Reader3)]
[Config(DeviceType.Blank1)]
internal class RetrieveNameOnlyConfig : RetrieveCommonConfig
{
    public RetrieveNameOnlyConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.DEVICE_CONFIG_READ_SELECTED_1;
    }

    /// <summary>
    /// Completes at once with -1 and sends no request.
    /// </summary>
    protected override Task<int> RetrieveConfigDataAsync(List<byte> payload)
    {
        TaskCompletionSource<int> result = new TaskCompletionSource<int>();
        result.SetResult(-1);
        return result.Task;
    }

    protected override async Task UpdateEntityName(byte[] packet, int recordNo)
    {
        // Byte 2 holds the name length and the name starts at byte 3. For example, a 10-byte
        // packet passes with length 7 (7 + 3 = 10) but is skipped with length 8 (8 + 3 = 11).
        if (packet.Length <= 3 || packet[2] + 3 > packet.Length)
            return;

        DeviceType deviceType = GetDeviceType(packet);

        string nameUid = UidHelper.BuildDeviceUid(deviceType, _controllerData!.Id, recordNo);

        Device? device = await _dbContext!.Devices
            .FirstOrDefaultAsync(item => item.DeviceUid == nameUid && !item.IsDeleted);

        string name = TcUtility.GetName(packet, 3, packet[2]);
        if (device == null)
        {
            device = new Device
            {
                CreationTime = DateTime.Now,
                DeviceUid = nameUid,
                ParentId = _controllerData.Id,
                Type = deviceType,
                Name = name,
                Address = recordNo,
                RegionId = _controllerData.RegionId,
                SiteId = _controllerData.SiteId,
                TenantId = _controllerData.TenantId
            };

            _dbContext.Devices.Add(device);
            _dbContext.SaveChanges();
        }
        else if (IsNameDifferent(device.Name, name))
        {
            device.Name = name;
            _dbContext.Devices.Update(device);
            _dbContext.SaveChanges();
        }

        // Only these four types remove recordNo from _requestList; every other type leaves it in
        // place.
        if (deviceType == DeviceType.Reader10 || deviceType == DeviceType.Reader3 || deviceType == DeviceType.Blank1 || deviceType == DeviceType.Reader9)
        {
            _requestList!.Remove(recordNo);
        }

        // Runs for every packet that passes the length check, even when the stored name was
        // unchanged.
        await EventServiceClient.ClearDeviceCacheAsync(nameUid);
    }
}
