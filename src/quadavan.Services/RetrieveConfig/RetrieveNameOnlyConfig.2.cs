/*
 * Handles device types whose configuration is only a name. RetrieveConfigDataAsync sends nothing
 * and returns -1 at once. UpdateEntityName takes each name packet and creates or renames the
 * matching device row. It then drops the record from _requestList for the listed types and clears
 * the event service's cache for that device.
 */
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.RedLionControl)]
    [ConfigAttribute((byte)DeviceType.RedLionData)]
    [ConfigAttribute((byte)DeviceType.FiftyFLex)]
    internal class RetrieveNameOnlyConfig : RetrieveCommonConfig
    {
        public RetrieveNameOnlyConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.ZoneName;
        }

        protected override Task<int> RetrieveConfigDataAsync(List<byte> payload)
        {
            var tcs = new TaskCompletionSource<int>();
            // The task is already completed, so an awaiting caller continues immediately with -1,
            // and the payload is not used.
            tcs.SetResult(-1);
            return tcs.Task;
        }

        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            // packet[2] is the name length and the name starts at offset 3, so a 10-character name
            // needs at least 13 bytes. Shorter or inconsistent packets are skipped with no
            // database or cache change.
            if (packet.Length > 3 && (packet[2] + 3) <= packet.Length)
            {
                var deviceType = GetDeviceType(packet);
                var deviceUid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);

                // Soft-deleted rows are ignored, so a deleted device with the same UID leads to a
                // new row being added.
                var device = await _dbContext.Devices
                    .FirstOrDefaultAsync(item => item.DeviceUid == deviceUid && !item.IsDeleted);
                var name = TcUtility.GetName(packet, 3, packet[2]);

                if (device == null)
                {
                    device = new()
                    {
                        CreationTime = DateTime.Now,
                        DeviceUid = deviceUid,
                        ParentId = _controllerData.Id,
                        Type = deviceType,
                        Name = name,
                        Address = recordNo,
                        RegionId = _controllerData.RegionId,
                        SiteId = _controllerData.SiteId,
                        TenantId = _controllerData.TenantId,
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

                // The record number is removed from _requestList, which the base class holds, only
                // for these four device types. The cache is cleared for every accepted packet,
                // even when nothing was saved.
                if ((deviceType == DeviceType.RedLionControl) ||
                    (deviceType == DeviceType.RedLionData) ||
                    (deviceType == DeviceType.FiftyFLex) ||
                    (deviceType == DeviceType.NacOutput))
                {
                    _requestList.Remove(recordNo);
                }

                //Refresh cache for this device...
                await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
            }
        }
    }
}
