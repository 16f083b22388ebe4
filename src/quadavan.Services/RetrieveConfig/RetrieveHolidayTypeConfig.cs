/*
 * Turns holiday type name responses into Device rows. When no active row exists for this type and
 * record number, UpdateEntityName creates one with the decoded name. An existing row is renamed
 * only while its name still matches IsDefaultName, so any other stored name is kept.
 */
using Abp.Domain.Repositories;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.HolidayType)]
internal class RetrieveHolidayTypeConfig : RetrieveNameOnlyConfig
{
	public RetrieveHolidayTypeConfig(ICommsConnection commsConnection) : base(commsConnection)
	{
	}

	/// <summary>
	/// Record 1 accepts "Public holiday" as well as "Holiday type 1". Every other record accepts
	/// only "Holiday type N", so record 3 is default only when named "Holiday type 3".
	/// </summary>
	private bool IsDefaultName(string name, int recordNo)
	{
		if(recordNo == 1 && name == "Public holiday")
		{
			return true;
		}
        return name == $"Holiday type {recordNo}";
	}

	protected override async Task UpdateEntityName(byte[] packet, int recordNo)
	{
        // packet[2] is the name length and the name starts at index 3. The whole name must fit
        // inside the packet, so a length of 5 needs at least 8 bytes. A shorter packet leaves the
        // database unchanged.
        if(packet.Length > 3 && (packet[2] + 3) <= packet.Length)
        {
            var deviceType = GetDeviceType(packet);
            string uid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
            // The row is matched on type and address among rows that are not deleted, not on the
            // uid built above.
            var existingDevice = _dbContext.Devices.FirstOrDefault(item =>
                                (item.Type == deviceType) &&
                                (item.Address == recordNo) &&
                                (item.IsDeleted == false));
            var newName = TcUtility.GetName(packet, 3, packet[2]);
            if (existingDevice == null)
            {
                var device = new Device
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = uid,
                    ParentId = _controllerData.Id,
                    Type = deviceType,
                    Name = newName,
                    Address = recordNo,
                    RegionId = _controllerData.RegionId,
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId
                };
                _dbContext.Devices.Add(device);
                await _dbContext.SaveChangesAsync();
            }
            else if (IsDefaultName(existingDevice.Name, recordNo) &&
                     IsNameDifferent(existingDevice.Name, newName))
            {
                // The row is only written when the decoded name differs, which avoids a save for
                // an unchanged name.
                existingDevice.Name = newName;
                _dbContext.Devices.Update(existingDevice);
                await _dbContext.SaveChangesAsync();
            }
        }
    }
}
