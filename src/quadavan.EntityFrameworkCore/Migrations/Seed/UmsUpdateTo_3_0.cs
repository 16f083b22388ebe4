using System.Linq;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

/// <summary>
/// Scripts for updating version to 3.0.
/// </summary>
public partial class UmsUpdateTo_3_0 : UmsUpdateBase
{
    private readonly quadavanDbContext _context;

    public UmsUpdateTo_3_0(quadavanDbContext context) : base(context)
    {
        _context = context;
    }

	public void Update()
	{
        // Version 3.0 encodes as 300.
        if (GetCurrentVersion() >= 300)
        {
            return;
        }
        _context.Database.ExecuteSqlRaw("delete from AbpSettings where Name = 'Abp.Net.Mail.Smtp.UseDefaultCredentials'");
        // Iptk devices now supported fully, us Wiegand intead:
    	_context.Database.ExecuteSqlRaw($"delete from UmsDevice where type = 205");
        // Enable reserved seat for all non-API users except legacy device account:
        _context.Database.ExecuteSqlRaw($"UPDATE u SET u.UseReservedSeat = 1 " +
            $"FROM AbpUsers u LEFT JOIN UmsOperator oper on u.Id = oper.UserId WHERE oper.Id IS NULL OR IsExternalAPI = 0");
        // Put existing UAGs inside default region
        var defaultRegion = GetDefaultRegion();
        // Moves every UAG into the default region, replacing any region already set.
        _context.Database.ExecuteSqlInterpolated($"update UmsUAG set RegionId = {defaultRegion}");
        
        // update all CAGs' region
        UpdateCAGsRegion();

        RepairDeviceAssignedRegions(defaultRegion);
    }

    // Remove invalid assigned regions from devices (eg. previously was bug adding internal/external region Id)
    // migrate to new Default RegionId
    // Could look up correct region mapping, but left to user to ensure correct recovery settings.
    private void RepairDeviceAssignedRegions(int defaultRegion)
    {
        // Built as a query and not run here, so it is sent as a subquery in both statements below.
        var internalRegions = _context.Regions.Where(x => x.Internal && (x.ReadOnly == null)).Select(x => x.Id);
        // Device ids must be read before the map rows are deleted, or there would be nothing left
        // to remap.
        var deviceIds = _context.RegionMaps.Where(x => x.MapType == RegionMap.RegionMapType.Device && internalRegions.Contains(x.RegionId)).Select(x => x.PrimaryId).Distinct().ToList();
        _context.RegionMaps.Where(x => x.MapType == RegionMap.RegionMapType.Device && internalRegions.Contains(x.RegionId)).ExecuteDelete();
        foreach (var deviceId in deviceIds)
        {
            _context.Database.ExecuteSqlInterpolated($"update UmsDevice set RegionId = {defaultRegion} where Id = {deviceId}");
            // Uses GETUTCDATE, while the other inserts in these updates use local GETDATE.
            _context.Database.ExecuteSqlRaw($"insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime) values" +
                $"({(int)RegionMap.RegionMapType.Device}, {deviceId}, {defaultRegion}, GETUTCDATE())");
        }
    }
}
