/*
 * Retrieves holiday records from a panel and mirrors each one into the database as a Device row,
 * tied to the controller and a record number through a TimezoneHolidayLink row.
 * ExecuteCommandAsync first waits until the "Holiday" retrieve slot is registered. It then runs
 * the base retrieve and releases the slot afterwards. The overrides adapt the request payload and
 * the byte offsets for NAC models. DecodePacket turns a record into JSON and sets _identity to a
 * checksum of the record; StoreRecord calls it first and then uses _identity to find, reuse or
 * create the device and its link.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Handler for retrieving holiday configurations from panels.
    /// </summary>
    [Config(DeviceType.Holiday)]
    class RetrieveHolidayConfig : RetrieveCommonConfig
    {
        /// <summary>
        /// Shared state between DecodePacket, which writes it, and StoreRecord, which reads it
        /// right after for the same record.
        /// </summary>
        protected string _identity;
        /// <summary>
        /// Key passed to both register and unregister, so both calls must use the same value.
        /// </summary>
        protected string _inProgressKey;
        /// <summary>
        /// Set in the constructor and written as the second byte of the NAC retrieve payload.
        /// </summary>
        protected TecomProtocol.SubHeader _nacSubHeader;

        public RetrieveHolidayConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.PersonnelData;
            _nacSubHeader = TecomProtocol.SubHeader.HolidayRetrieveResult;
            _inProgressKey = "Holiday";
        }
        protected override int GetCurrentRecord(byte[] packet)
        {
            // On NAC models the record number sits one byte later, at offset 3 instead of 2.
            int index = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;
            return TcUtility.GetByte(packet, ref index);
        }
        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // NAC layout is the NAC personnel-data header, the sub-header, then the start and
                // end record numbers; other models use the base layout with _header.
                var payload = new List<byte>
                {
                    (byte)TecomProtocol.Header.NacPersonnelData,
                    (byte)_nacSubHeader
                };
                AddRecordNumber(payload, start);
                AddRecordNumber(payload, end);
                return payload;
            }
            return base.BuildRetrievePayload(start, end);
        }
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Names are retrieved only for non-NAC models.
            RetrieveName = TcUtility.IsNACModel(_controllerData.Model) ? false : true;

            ErrorCode erc;
            // Retries every 2 seconds while another retrieve holds the slot; any other result ends
            // the loop and the base retrieve runs.
            do
            {
                erc = await PanelCommsServiceClient.RegisterRetrieveInProgress(_inProgressKey);
                if (erc == ErrorCode.AreaCommandInProgress)
                    await Task.Delay(2000);
            }
            while (erc == ErrorCode.AreaCommandInProgress);

            try
            {
                erc = await base.ExecuteCommandAsync();
            }
            finally
            {
                // Unregistering happens once the base call ends, whether it returns or throws.
                await PanelCommsServiceClient.UnregisterRetrieveInProgress(_inProgressKey);
            }

            return erc;
        }
        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            // The name length is in byte 2 and the name bytes start at offset 3. For example,
            // packet[2] = 5 needs at least 8 bytes.
            if (packet.Length > 3)
            {
                if ((packet[2] + 3) <= packet.Length)
                {
                    DeviceType deviceType = GetDeviceType(packet);
                    // Finds the non-deleted holiday device linked to this controller's record
                    // number; it is saved only when IsNameDifferent reports a change.
                    var entity = await _dbContext.Devices.Join(_dbContext.TimezoneHolidayLinks, x => x.Id, link => link.DeviceId, (x, link) => new { x, link })
                        .Where(h => (int)h.x.Type == (int)deviceType && 
                            h.link.ControllerId == _controllerData.Id && h.link.RecordNo == recordNo && h.x.IsDeleted == false)
                        .Select(h => h.x).FirstOrDefaultAsync();
                    if (entity != null)
                    {
                        string name = Encoding.UTF8.GetString(packet, 3, (int)packet[2]);
                        if (IsNameDifferent(entity.Name, name))
                        {
                            entity.Name = name;
                            _dbContext.Devices.Update(entity);
                            await _dbContext.SaveChangesAsync();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decode packet and store data in database.
        /// Packet does not have a header.
        /// </summary>
        /// <param name="packet"></param>
        /// <returns>Return decode packet data.</returns>
        protected override string DecodePacket(byte[] packet)
        {
            int index;
            HolidayData holidayData = new HolidayData();

            // Eight one-byte fields follow in order, starting one byte later on NAC models.
            index = TcUtility.IsNACModel(_controllerData.Model) ? 4 : 3;
            holidayData.StartDay = TcUtility.GetByte(packet, ref index);
            holidayData.StartMonth = TcUtility.GetByte(packet, ref index);
            holidayData.StartYear = TcUtility.GetByte(packet, ref index);
            holidayData.EndDay = TcUtility.GetByte(packet, ref index);
            holidayData.EndMonth = TcUtility.GetByte(packet, ref index);
            holidayData.EndYear = TcUtility.GetByte(packet, ref index);
            holidayData.HolidayTypes = TcUtility.GetByte(packet, ref index);
            holidayData.Flags = TcUtility.GetByte(packet, ref index);

            string decodedPacket = JsonSerializer.Serialize(holidayData);
            // The checksum covers every byte after the first three, so records with identical
            // content get the same _identity. A packet shorter than 3 bytes would make the array
            // length negative.
            byte[] temp = new byte[packet.Length - 3];
            Array.Copy(packet, 3, temp, 0, temp.Length);
            _identity = TcUtility.GenerateChecksum(temp);
            return decodedPacket;
        }
        protected void RemoveRequestListNotInPanel(DeviceType deviceType)
        {
            #region "Remove holiday no longer in panel."
            if (_requestList.Count > 0)
            {
                // Record numbers still left in _requestList lose their link rows; the Device rows
                // themselves are not deleted.
                var removeList = _dbContext.Devices.Join(_dbContext.TimezoneHolidayLinks, x => x.Id, link => link.DeviceId, (dev, link) => new { dev, link })
                    .Where(l => (int)l.dev.Type == (int)deviceType && l.link.ControllerId == _controllerData.Id &&
                       _requestList.Contains(l.link.RecordNo) && l.dev.IsDeleted == false).Select(l => l.link).ToArray();
                if (removeList.Length > 0)
                {
                    _dbContext.RemoveRange(removeList);
                    _dbContext.SaveChanges();
                }
            }
            #endregion
        }
        protected override void RemoveRequestListNotInPanel()
        {
            RemoveRequestListNotInPanel(DeviceType.Holiday);
        }
        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            DeviceType deviceType = GetDeviceType(packet);
            var packetString = DecodePacket(packet);

            #region "Holiday - Check the holiday entity"
            // Nothing to do when the same holiday is already linked to this record.
            bool recordExists = _dbContext.Devices.Join(_dbContext.TimezoneHolidayLinks, x => x.Id, link => link.DeviceId, (dev, link) => new { dev, link })
                .Where(x => (int)x.dev.Type == (int)deviceType && x.dev.Identity == _identity &&
                x.link.ControllerId == _controllerData.Id && x.link.RecordNo == recordNo && x.dev.IsDeleted == false)
                .Select(x => x.link).Any();
            // Skipping here leaves the existing device, its config and its link untouched.
            if (recordExists)
            {
                return;
            }

            // Matches any non-deleted device with the same checksum and type, whichever controller
            // it came from, so identical holidays can share one device.
            var entity = await _dbContext.Devices.FirstOrDefaultAsync(item => item.Identity == _identity &&
                (int)item.Type == (int)deviceType && !item.IsDeleted);
            if (entity != null)
            {
                // A holiday linked to another record of this controller is not reused.
                var otherLink = await _dbContext.TimezoneHolidayLinks.FirstOrDefaultAsync(item => item.DeviceId == entity.Id &&
                    item.ControllerId == _controllerData.Id && item.RecordNo != recordNo);
                // Setting entity to null forces a new device. A holiday reused under two record
                // numbers of one controller therefore gets one device per record.
                if (otherLink != null)
                {
                    entity = null;
                }
            }

            //If the entity does not exist then create it
            if (entity == null)
            {
                // For example, record 5 gets the name "Holiday-5"; longer names are cut to 30
                // characters.
                string name = $"{deviceType}-{recordNo}";
                if (name.Length > 30)
                {
                    name = name.Substring(0, 30);
                }

                // RegionId falls back to the system default region when the controller has no
                // allowed region.
                entity = new Device
                {
                    CreationTime = DateTime.Now,
                    Type = deviceType,
                    Name = name,
                    Identity = _identity,
                    RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId
                };

                //when the panel is acting as parent, we are reading device status from '?' message, then we set parent
                if (TcUtility.GetByte(packet, 0) == (byte)'?')
                {
                    // For '?' packets the device takes the controller as parent and the 16-bit
                    // value at offset 3 as its address.
                    entity.ParentId = _controllerData.Id;
                    entity.Address = TcUtility.GetUInt16(packet, 3);
                    entity.DeviceUid = _identity;
                }

                await _dbContext.Devices.AddAsync(entity);
                // Saved before the config is added so that entity.Id is generated for
                // DeviceConfig.DeviceId.
                await _dbContext.SaveChangesAsync();

                // A config row is written only for newly created devices; reused devices keep
                // their existing config.
                if (!string.IsNullOrEmpty(packetString))
                {
                    await _dbContext.DeviceConfigs.AddAsync(new DeviceConfig
                    {
                        DeviceId = entity.Id,
                        TenantId = entity.TenantId,
                        ConfigData = packetString
                    });
                }
                await _dbContext.SaveChangesAsync();
            }
            else if (TcUtility.GetByte(packet, 0) == (byte)'?')
            {
                //Device found and is controlled by the controller.
                entity.ParentId = _controllerData.Id;
                // Same parent and address rule as for a new device, applied to a reused one; the
                // change is persisted by the final SaveChangesAsync.
                entity.Address = TcUtility.GetUInt16(packet, 3);
                _dbContext.Devices.Update(entity);
            }
            #endregion

            // Only one link per controller and record number is kept, whichever device it
            // currently points to.
            TimezoneHolidayLink holidayLink = await _dbContext.Devices.Join(_dbContext.TimezoneHolidayLinks, dev => dev.Id, l => l.DeviceId, (dev, l) => new { dev, l })
                .Where(x => (int)x.dev.Type == (int)deviceType && x.l.ControllerId == _controllerData.Id &&
                x.l.RecordNo == recordNo && x.dev.IsDeleted == false).Select(x => x.l).FirstOrDefaultAsync();
            if (holidayLink == null)
            {
                TimezoneHolidayLink tzHolidayLink = new TimezoneHolidayLink
                {
                    DeviceId = entity.Id,
                    ControllerId = _controllerData.Id,
                    RecordNo = recordNo
                };

                await _dbContext.TimezoneHolidayLinks.AddAsync(tzHolidayLink);
            }
            else
            {
                // Repointing the link moves the record to the matched device. For example, if
                // record 5 pointed to device A and its content now matches device B, it points to
                // B and A keeps its row.
                holidayLink.DeviceId = entity.Id;

                _dbContext.TimezoneHolidayLinks.Update(holidayLink);
            }
            // Commits the new or changed link along with any pending device update from the '?'
            // branch.
            await _dbContext.SaveChangesAsync();
        }
    }
}
