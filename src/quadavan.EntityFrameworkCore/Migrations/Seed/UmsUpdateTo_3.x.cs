using System.Linq;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed
{
    /// <summary>
    /// Update before adding the early version stamp. This reflects state of the database at version 3.0.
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
            // Skipped once the stored version is 3.0 (300) or later.
            if (GetCurrentVersion() >= 300) return;

            // Remove unused Abp email default settings.
            _context.Database.ExecuteSqlRaw(
                "delete from AbpSettings where Name = 'Abp.Net.Mail.Smtp.UseDefaultCredentials'");

            // Remove deprecated external API device type.
            _context.Database.ExecuteSqlRaw(
                "delete from UmsDevice where type = " + (int)DeviceType.ExternalAPI);

            // Users with no operator row, or with IsExternalAPI = 0, get UseReservedSeat = 1.
            _context.Database.ExecuteSqlRaw(
                "UPDATE u SET u.UseReservedSeat = 1 FROM AbpUsers u LEFT JOIN UmsOperator oper on u.Id = oper.UserId " +
                    "WHERE oper.Id IS NULL OR IsExternalAPI = 0");


            // Sync UAG and MELLALIO regions.
            int regionId = GetDefaultRegion();

            // Every UAG row moves to the default region, whatever region it had.
            _context.Database.ExecuteSql(
                $"update UmsUAG set RegionId = {regionId}");

            UpdateCAGsRegion();

            RepairDeviceAssignedRegions(regionId);
        }

        /// <summary>
        /// Some installations confused external and internal regions. Fix up devices and mappings with invalid regions.
        /// </summary>
        /// <param name="defaultRegion">Internal default region.</param>
        private void RepairDeviceAssignedRegions(int defaultRegion)
        {
            // Kept as a query, so it is composed into both statements below rather than loaded.
            var internalRegions = _context.Regions.Where(x => x.Internal == true && x.ReadOnly == null).Select(x => x.Id);
            // IDs are loaded before the delete, which removes the rows this query reads. Distinct
            // gives each device one new map row.
            var deviceIds = _context.RegionMaps
                .Where(x => x.MapType == RegionType.Device && internalRegions.Contains(x.RegionId)).Select(x => x.PrimaryId).Distinct().ToList();
            _context.RegionMaps
                .Where(x => x.MapType == RegionType.Device && internalRegions.Contains(x.RegionId)).ExecuteDelete();

            foreach (var id in deviceIds)
            {
                // Each device moves to the default region and gets one map row stamped in UTC.
                _context.Database.ExecuteSql($"update UmsDevice set RegionId = {defaultRegion} where Id = {id}");

                _context.Database.ExecuteSqlRaw(
                    $"insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime) values" +
                    $"({(int)RegionType.Device}, {id}, {defaultRegion}, GETUTCDATE())");
            }
        }
    }
}
