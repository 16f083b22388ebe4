/*
 * Brings a database from the 1.2 layout to 2.2, and returns early once the stored version is 202
 * or higher. Devices, alarm responses and card holders that have no region get the default region,
 * and a matching UmsRegionMap row is added for each device and card holder. Device types in the
 * ignore list are then cleared of any region. Empty credential names are filled from the holder's
 * last name. Role permissions under the ScpControls pages are renamed to their new pages and the
 * old parent permission is deleted. Two-factor login is turned off for every user.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

/// <summary>
/// Scripts for updating version 1.2 to 2.2.
/// </summary>
public class UmsUpdate1_2_To_2_2 : UmsUpdateBase
{
    /// <summary>
    /// Keeps its own reference because the base class field is private.
    /// </summary>
    private readonly quadavanDbContext _context;

    public UmsUpdate1_2_To_2_2(quadavanDbContext context) : base(context)
    {
        _context = context;
    }

    public void Update()
    {
        // 202 is the value ExtractVersionNumber gives for "2.2.x", so this script runs only on
        // databases below 2.2.
        if (GetCurrentVersion() >= 202)
        {
            return;
        }
        // Same lookup as GetDefaultRegion: a non-internal, read-only region, with 2 used when none
        // is found.
        var region = 2;
        var existing = _context.Regions.FirstOrDefault(region => region.Internal == false && region.ReadOnly == true);
        if (existing != null)
        {
            region = existing.Id;
        }
        _context.Database.ExecuteSqlRaw("INSERT INTO UmsRegionMap (MapType, RegionId, PrimaryId, CreationTime) " +
            $"SELECT {(int)RegionMap.RegionMapType.Device}, {region}, Id, GETDATE() from UmsDevice where RegionId is null");
        // The interpolated form passes region as a SQL parameter.
        _context.Database.ExecuteSqlInterpolated($"update UmsAlarmResponse set RegionId = {region} where RegionId is null");
        // Device types License(96), Controller(99), Holiday(97), TimeZone(102), Scp(103) should have no region
	    var ignore = new List<int> { (int)DeviceType.License, (int)DeviceType.Controller, (int)DeviceType.Holiday, (int)DeviceType.Timezone, (int)DeviceType.CardProgrammer };
        // Joins the enum values with commas, for use inside the NOT IN and IN clauses below.
        string ignores = string.Join(",", ignore);
        _context.Database.ExecuteSqlRaw($"update UmsDevice set RegionId = {region} where RegionId is null and Type not in ({ignores})");
        // Runs after the fill, so ignored types end up with a null region even if they had one
        // before.
        _context.Database.ExecuteSqlRaw("update UmsDevice set RegionId = null where Type in (" + ignores + ")");

        // Same order as for devices: map rows are inserted while RegionId is still null, then the
        // region is set.
        _context.Database.ExecuteSqlRaw("INSERT INTO UmsRegionMap (MapType, RegionId, PrimaryId, CreationTime) " +
                $"SELECT {(int)RegionMap.RegionMapType.CardHolder}, {region}, Id, GETDATE() from UmsCardHolder where RegionId is null");
        _context.Database.ExecuteSqlInterpolated($"update UmsCardHolder set RegionId = {region} where RegionId is null");
        // update UmsCredential name with holder lastname if null
        _context.Database.ExecuteSqlRaw("update UmsCredential set name = u.LastName from UmsCredential c join UmsCardHolder u on c.CardHolderId = u.Id where c.name is null or c.name = ''");

        // Renames keep the existing grant rows, so roles keep their access under the new names.
        // Only role-level rows (RolePermissionSetting) are changed.
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.CardHolders.WriteUserCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteUserCard'");
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.CardHolders.OverwriteCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.OverwriteCard'");
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.BlankCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.BlankCard'");
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.WriteReaderConfigCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteReaderConfigCard'");
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.Administration.ReaderConfigCards.WriteDefaultConfigCard' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls.WriteDefaultConfigCard'");
        // The parent permission is deleted only after its children have been renamed.
        _context.Database.ExecuteSqlRaw("delete from AbpPermissions where Discriminator = 'RolePermissionSetting' and Name = 'Pages.ScpControls'");

        // No WHERE clause, so this applies to every user.
        _context.Database.ExecuteSqlRaw("update AbpUsers set IsTwoFactorEnabled = 0");
        _context.SaveChanges();
    }
}
