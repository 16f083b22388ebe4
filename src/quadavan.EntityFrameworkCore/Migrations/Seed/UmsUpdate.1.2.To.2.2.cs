/*
 * Upgrades databases stored at versions below 2.2 (202) and returns at once otherwise. It gives
 * devices, cardholders and alarm responses with no region the default region, recording device and
 * cardholder assignments in UmsRegionMap. It then clears the region of global device types and
 * fills empty credential names from the cardholder's last name. Finally it renames the old
 * ScpControls role permissions, deletes their parent entry and turns off two-factor login for all
 * users. Every step is raw SQL run in the order written.
 */
using Abp.Domain.Entities.Auditing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed
{
    public class UmsUpdate1_2_To_2_2 : UmsUpdateBase
    {
        /// <summary>
        /// A separate copy is kept because the base class field is private.
        /// </summary>
        private readonly quadavanDbContext _context;

        public UmsUpdate1_2_To_2_2(quadavanDbContext context) : base(context)
        {
            _context = context;
        }

        public void Update()
        {
            // 202 is version 2.2 as computed by ExtractVersionNumber (2 * 100 + 2).
            if (GetCurrentVersion() >= 202) return;

            // Falls back to region 2 when no non-internal read-only region exists, the same rule
            // as GetDefaultRegion.
            var regionId = 2;  // Root region.
            var originalRegion = _context.Regions.FirstOrDefault(
                region => region.Internal == false && region.ReadOnly == true);
            if (originalRegion != null)
            {
                regionId = originalRegion.Id; // User's configured default region.
            }

            var GlobalDeviceTypesForRegions = new List<int>()
            {
                (int) DeviceType.License,
                (int) DeviceType.Host,
                (int) DeviceType.Holiday,
                (int) DeviceType.Timezone,
                (int) DeviceType.TimezoneGroup,
            };

            // Must run before the UmsDevice region update below, because it selects rows whose
            // RegionId is still null; in the reverse order it would insert nothing.
            _context.Database.ExecuteSqlRaw(
                $"INSERT INTO UmsRegionMap (MapType, RegionId, PrimaryId, CreationTime) " +
                $"SELECT {(int) RegionType.Device}, {regionId}, Id, GETDATE() from UmsDevice where RegionId is null");

             // ExecuteSql sends the interpolated values as parameters, whereas ExecuteSqlRaw
             // writes them into the SQL text.
             _context.Database.ExecuteSql(
                $"update UmsAlarmResponse set RegionId = {regionId} where RegionId is null");

            var globalDevTypes = string.Join(",", GlobalDeviceTypesForRegions);
            _context.Database.ExecuteSqlRaw(
                $"update UmsDevice set RegionId = {regionId} where RegionId is null and Type not in ({globalDevTypes})");
            // Runs after the update above, so global types lose any region they had, including one
            // set earlier.
            _context.Database.ExecuteSqlRaw(
                $"update UmsDevice set RegionId = null where Type in ({globalDevTypes})");

            // Same ordering rule: the map rows are inserted while cardholder RegionId is still
            // null.
            _context.Database.ExecuteSqlRaw(
                $"INSERT INTO UmsRegionMap (MapType, RegionId, PrimaryId, CreationTime) " +
                $"SELECT {(int) RegionType.CardHolder}, {regionId}, Id, GETDATE() from UmsCardHolder where RegionId is null");

           _context.Database.ExecuteSql(
                $"update UmsCardHolder set RegionId = {regionId} where RegionId is null");

            // A T-SQL UPDATE ... FROM join that changes only credentials whose name is null or
            // empty.
            _context.Database.ExecuteSqlRaw(
                "update UmsCredential set name = u.LastName from UmsCredential c join UmsCardHolder u on c.CardHolderId = u.Id where c.name is null or c.name = ''");

            _context.Database.ExecuteSqlRaw(
                $"update AbpPermissions set Name = 'Pages.CardHolders.WriteUserCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteUserCard'");
            _context.Database.ExecuteSqlRaw(
                $"update AbpPermissions set Name = 'Pages.CardHolders.OverwriteCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.OverwriteCard'");

            _context.Database.ExecuteSqlRaw(
                $"update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.BlankCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.BlankCard'");
            _context.Database.ExecuteSqlRaw(
                $"update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.WriteReaderConfigCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteReaderConfigCard'");
            _context.Database.ExecuteSqlRaw(
                $"update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.WriteDefaultConfigCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteDefaultConfigCard'");
            // The parent ScpControls entry is deleted after its child permissions have been
            // renamed.
            _context.Database.ExecuteSqlRaw(
                $"delete from AbpPermissions where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls'");

            // No filter is applied: every user row is changed.
            _context.Database.ExecuteSqlRaw(
                "update AbpUsers set IsTwoFactorEnabled = 0");
            _context.SaveChanges();
        }
    }
}
