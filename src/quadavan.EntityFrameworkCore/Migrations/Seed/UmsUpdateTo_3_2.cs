using System.Linq;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

/// <summary>
/// Scripts for updating version to 3.2
/// </summary>
public class UmsUpdateTo_3_2 : UmsUpdateBase
{
    private readonly quadavanDbContext _context;

    public UmsUpdateTo_3_2(quadavanDbContext context) : base(context)
    {
        _context = context;
    }

	public void Update()
	{
        // Version 3.2 encodes as 302.
        if (GetCurrentVersion() >= 302)
        {
            return;
        }
        // Reset field separated from Reset Region.
        _context.Database.ExecuteSqlRaw("update AbpPermissions set Name = 'Pages.RegionOccupancy.ResetRegion' where Discriminator = 'RolePermissionSetting' and Name = 'Pages.RegionOccupancy.Reset'");
        // Now own menu item - duplicate permissions
    	_context.Database.ExecuteSqlRaw("INSERT INTO AbpPermissions(CreationTime, CreatorUserId, Discriminator, IsGranted, Name, TenantId, RoleId, UserId) " +
            "SELECT GETDATE(), CreatorUserId, Discriminator, IsGranted, REPLACE(name, 'CardHolders', 'Credentials'), TenantId, RoleId, UserId " +
            "from AbpPermissions WHERE Discriminator = 'RolePermissionSetting' and Name in ('Pages.CardHolders', " +
            "'Pages.CardHolders.Create', 'Pages.CardHolders.Delete', 'Pages.CardHolders.Edit')");

        // Remove Map folder icons after HTML5 migration (OS can fail saving over 8MB BLOB data)
        _context.Database.ExecuteSqlRaw($"DELETE FROM [UmsBlobData] WHERE BlobType = {(int)BlobDataType.Icon}");
        // Add back folder icons from UmsMapElements
        _context.Database.ExecuteSqlRaw($"INSERT INTO [UmsBlobData]([TenantId],[BlobType],[RefId],[Content],[CreationTime],[CreatorUserId]) " +
            $"SELECT 1, {(int)BlobDataType.Icon}, [Id], " +
            "CONVERT(VARBINARY(MAX), CONVERT(VARCHAR(MAX), [IconImage] COLLATE Latin1_General_100_CI_AS_SC_UTF8)),[CreationTime],[CreatorUserId] " +
            "FROM [UmsMapElement] WHERE DeviceUid like '235.%' AND IconImage IS NOT NULL");

        // clear any mislabled region for routine timezones
        _context.Database.ExecuteSqlRaw($"update UmsDevice set RegionId = null where type=102 and address in (0, 25)");

        RepairFavourites();
    }

    /// <summary>
    /// Make relationship Uid match primary Id for favourites
    /// </summary>
    private void RepairFavourites()
    {
        // Sets each favourite's DeviceUid from its own Id, so the Uid and the row's primary key
        // match.
        var existing = _context.Devices.Where(x => x.Type == DeviceType.ControlFavourite).Select(x => x.Id).ToList();
        foreach (var id in existing)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.ControlFavourite, 0, id);
            _context.Database.ExecuteSqlInterpolated($"update UmsDevice set DeviceUid = {uid} where Id = {id}");
        }
    }
}
