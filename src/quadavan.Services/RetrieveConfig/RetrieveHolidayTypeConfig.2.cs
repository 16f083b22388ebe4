/*
 * Turns holiday-type name packets from the controller into device records. For each record it
 * looks for a non-deleted device with the packet's device type at that record number. If there is
 * none, it adds one; if there is one, it replaces the stored name only while that name is still a
 * default. Each change is saved at once.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.HolidayTypeDevice)]
    class RetrieveHolidayTypeConfig : RetrieveNameOnlyConfig
    {
        public RetrieveHolidayTypeConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        /// <summary>
        /// A name counts as default if it is "Holiday type N" for record N (record 3 gives "Holiday
        /// type 3"), or if it is "Public holiday" on record 1.
        /// </summary>
        private bool IsDefaultName(string name, int recordNo)
        {
            if (recordNo == 1 && name == "Public holiday")
            {
                return true;
            }
            else if (name == "Holiday type " + recordNo)
            {
                return true;
            }

            return false;
        }
        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            //check length of packet is sufficient to cope with the name field
            if (packet.Length > GalbevexProtocol.BYTE_PKT_START_OF_DATA && packet[GalbevexProtocol.BYTE_PKT_LEN] + GalbevexProtocol.BYTE_PKT_START_OF_DATA <= packet.Length)
            {
                // Packets that fail the length check above are ignored, so nothing is added or
                // changed for them.
                DeviceType deviceType = GetDeviceType(packet);
                string uid = UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
                // A match needs the type, the address equal to recordNo, and no deleted flag. The
                // uid built above is only used when a new device is created.
                var device = _dbContext.Devices.FirstOrDefault(item => item.Type == deviceType && item.Address == recordNo && !item.IsDeleted);
                // The name length comes from the packet's own length byte, the same value the
                // length check above tests.
                string name = TcUtility.GetName(packet, GalbevexProtocol.BYTE_PKT_RECORD_NAME, packet[GalbevexProtocol.BYTE_PKT_LEN]);
                if (device == null)
                {
                    //record not in database, add 
                    device = new Entities.Device
                    {
                        CreationTime = DateTime.Now,
                        DeviceUid = uid,
                        ParentId = _controllerData.Id,
                        Type = deviceType,
                        Name = name,
                        Address = recordNo,
                        RegionId = _controllerData.RegionId,
                        SiteId = _controllerData.SiteId,
                        TenantId = _controllerData.TenantId
                    };

                    _dbContext.Devices.Add(device);
                    await _dbContext.SaveChangesAsync();
                }
                else if (IsDefaultName(device.Name, recordNo) && IsNameDifferent(device.Name, name))
                {
                    // Renames happen only when the stored name is still a default. A name the user
                    // has set is never overwritten by the controller's name.
                    device.Name = name;
                    _dbContext.Devices.Update(device);
                    await _dbContext.SaveChangesAsync();
                }
            }
        }
    }
}
