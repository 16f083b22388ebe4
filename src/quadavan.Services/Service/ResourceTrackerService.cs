/*
 * Watches how full the volumes holding the SQL Server database files are. It raises events and
 * notifications when usage rises past 80, 90 or 95 percent and when it drops back below them. A
 * timer calls OnTrackingTimer, which reads the volume figures through GetServerMemory. It keeps
 * the last usage percentage as text in the Identity of one Virtual_DiskSpace device and compares
 * each new reading with it. GenerateEvent sends each resulting event to the event service, along
 * with notifications.
 */
using System.Threading.Tasks;
using System;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Logging;
using System.Linq;
using System.Threading;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Common;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Messages;
using Microsoft.Extensions.Caching.Distributed;

namespace quadavan.Service
{
    // this is in sevice as a singleton and uses DbContext not repository
    public class ResourceTrackerService : ISingletonDependency
    {
        /// <summary>
        /// Stays null when the timer is not created.
        /// </summary>
        private Timer _trackingTimer;
        private readonly SettingManager _settingsManager;
        private readonly IAbpSession _abpSession;

        public ResourceTrackerService(SettingManager settingsManager, IAbpSession abpSession)
        {
            _settingsManager = settingsManager;
            _abpSession = abpSession;
            var period = new TimeSpan(0, 1, 0, 0);
            // Disk check runs one minute after construction, then hourly. It reads SQL Server's volume views, which
            // PostgreSQL (standing in for SQL Server here) does not have, so there it does not run.
            if (!quadavan.EntityFrameworkCore.quadavanDbContextConfigurer.IsPostgreSql)
                _trackingTimer = new Timer(OnTrackingTimer, null, new TimeSpan(0,0,1,0), period);
        }

        /// <summary>
        /// Raises the event against the disk-space device, then sends a license-changed
        /// notification with 1 for every code. Only the three usage-high codes also send a
        /// disk-full notification for tenant 1 with a resource text key; the recovery codes send
        /// none.
        /// </summary>
        private async Task GenerateEvent(Device device, EventCode code, string text)
        {
            EventCosInfo cosMessage = new EventCosInfo();
            cosMessage.TenantId = device.TenantId;
            cosMessage.DeviceUid = device.DeviceUid;
            cosMessage.EventCode = code;
            cosMessage.EventInfoData = new EventInfoData();
            cosMessage.EventInfoData.DeviceInfo = "DB";
            cosMessage.EventInfoData.OtherInfo = text;

            // Raise event
            await EventServiceClient.RaiseEventAsync(cosMessage, false);
            await NotificationServiceClient.NotifyLicenseChangedAsync(1);
            switch (code)
            {
                case EventCode.SystemLogDiskFullLocal:
                    await NotificationServiceClient.NotifyDiskFullAsync(new DiskSpaceNotificationMsg { TenantId = 1, ResourceTextMessage = "EDisk95PercentFull" });
                    break;
                case EventCode.SystemLogDiskRemotePartFull:
                    await NotificationServiceClient.NotifyDiskFullAsync(new DiskSpaceNotificationMsg { TenantId = 1, ResourceTextMessage = "EDisk90PercentFull" });
                    break;
                case EventCode.SystemLogDiskAlmostFull:
                    await NotificationServiceClient.NotifyDiskFullAsync(new DiskSpaceNotificationMsg { TenantId = 1, ResourceTextMessage = "EDisk80PercentFull" });
                    break;
            }
        }

        // https://learn.microsoft.com/en-gb/sql/relational-databases/system-catalog-views/sys-master-files-transact-sql?view=sql-server-ver17
        // https://learn.microsoft.com/en-gb/sql/relational-databases/system-dynamic-management-views/sys-dm-os-volume-stats-transact-sql?view=sql-server-ver17
        /* Example result. This assumes that the 'sa' user runs the query, but you can have your own monitor user with specific permissions, such as VIEW SERVER STATE and VIEW DATABASE STATE:
        ∗ TotalGB is the total capacity of the drive in decimal gigabytes
        ∗ FreeGB is the free space in decimal gigabytes, available to the 'sa' login name
        ∗ FreePercent is a calculated free capacity percent aligned to the same login's ability to see the space (i.e. FreeGB / TotalGB).*/
        /* Example Output
         * 
            TotalGB           FreeGB            FreePercent
            ----------------- ----------------- -----------------
            98.35             84.26             85.69

            (1 rows affected)
            */

        private async void OnTrackingTimer(object o)
        {
            // Nothing awaits this async void callback, so any failure, including a failed query or
            // parse, is caught and logged below.
            try
            {
            // A fresh context is made for each tick and disposed when the method ends, since this
            // singleton holds none of its own.
            using var dbContext = quadavanServiceDbContext.CreateDbContext();
            var mem = await GetServerMemory(dbContext);
            if (mem != null)
            {
                // The first Virtual_DiskSpace device found holds the last reading. It is created
                // on the first run with the current value already in Identity.
                var device = await dbContext.Devices.FirstOrDefaultAsync(d => d.Type == DeviceType.Virtual_DiskSpace);
                var wasCreated = device == null;
                if (device == null)
                {
                    device = new Device
                    {
                        Type = DeviceType.Virtual_DiskSpace,
                        Identity = mem.DbUsagePercentage.ToString(),
                        TenantId = _abpSession.GetTenantId(),
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Virtual_DiskSpace, 0, 0)
                    };

                    dbContext.Devices.Add(device);
                    await dbContext.SaveChangesAsync();
                }

                const byte threshold80 = 80;
                const byte threshold90 = 90;
                const byte threshold95 = 95;

                // The stored text is parsed back only for an existing device. byte.Parse throws
                // for text outside 0 to 255, and the catch logs that.
                byte oldValue = wasCreated ? (byte)0 : byte.Parse(device.Identity);
                // On the first run, only the highest threshold reached raises an event, and below
                // 80 nothing is raised. Returning early loses nothing, because Identity already
                // holds the current value.
                if (wasCreated)
                {
                    if (mem.DbUsagePercentage >= threshold95)
                    {
                        await GenerateEvent(device, EventCode.SystemLogDiskFullLocal, $"uses {threshold95}% or more of available disk space");
                        return;
                    }
                    else if (mem.DbUsagePercentage >= threshold90)
                    {
                        await GenerateEvent(device, EventCode.SystemLogDiskRemotePartFull, $"uses {threshold90}% or more of available disk space");
                        return;
                    }
                    else if (mem.DbUsagePercentage >= threshold80)
                    {
                        await GenerateEvent(device, EventCode.SystemLogDiskAlmostFull, $"uses {threshold80}% or more of available disk space");
                        return;
                    }
                }
                else
                {
                    // An unchanged reading raises nothing and saves nothing.
                    if (oldValue != mem.DbUsagePercentage)
                    {
                        // Recovery checks run from the lowest threshold up, and only the first
                        // match fires. Tracing 92 to 85: the 80 test fails, and the 90 test
                        // matches and raises RemoteSpaceOK. It then also raises AlmostFull,
                        // because 85 is still at least 80.
                        if (oldValue >= threshold80 && mem.DbUsagePercentage < threshold80)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskSpaceOK, $"uses less than {threshold80}% of available disk space");
                        }
                        else if (oldValue >= threshold90 && mem.DbUsagePercentage < threshold90)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskRemoteSpaceOK, $"uses less than {threshold90}% of available disk space");
                            // Additionally..
                            if (mem.DbUsagePercentage >= threshold80)
                            {
                                await GenerateEvent(device, EventCode.SystemLogDiskAlmostFull, $"uses {threshold80}% or more of available disk space");
                            }
                        }
                        else if (oldValue >= threshold95 && mem.DbUsagePercentage < threshold95)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskLocalSpaceOK, $"uses less than {threshold95}% of available disk space");
                            // Additionally..
                            if (mem.DbUsagePercentage >= threshold90)
                            {
                                await GenerateEvent(device, EventCode.SystemLogDiskRemotePartFull, $"uses {threshold90}% or more of available disk space");
                            }
                            else if (mem.DbUsagePercentage >= threshold80)
                            {
                                await GenerateEvent(device, EventCode.SystemLogDiskAlmostFull, $"uses {threshold80}% or more of available disk space");
                            }
                        }

                        // Rising checks run from the highest threshold down, and only the first
                        // match fires. A jump from 70 to 96 raises only FullLocal; a move from 85
                        // to 91 raises RemotePartFull.
                        if (oldValue < threshold95 && mem.DbUsagePercentage >= threshold95)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskFullLocal, $"uses {threshold95}% or more of available disk space");
                        }
                        else if (oldValue < threshold90 && mem.DbUsagePercentage >= threshold90)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskRemotePartFull, $"uses {threshold90}% or more of available disk space");
                        }
                        else if (oldValue < threshold80 && mem.DbUsagePercentage >= threshold80)
                        {
                            await GenerateEvent(device, EventCode.SystemLogDiskAlmostFull, $"uses {threshold80}% or more of available disk space");
                        }

                        // The new reading is stored after the events, so the next run compares
                        // against it.
                        device.Identity = mem.DbUsagePercentage.ToString();
                        await dbContext.SaveChangesAsync();
                    }
                }
            }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex);
            }
        }

        /// <summary>
        /// Row shape for the volume query. Property names match the query's column aliases so
        /// SqlQueryRaw can map the columns onto them.
        /// </summary>
        private class DbMemoryData
        {
            public decimal TotalGB { get; set; }
            public decimal FreeGB { get; set; }
            public decimal FreePercent { get; set; }
        }


        private async Task<ServerMemoryDto> GetServerMemory(quadavanDbContext db)
        {
            // DISTINCT collapses files that sit on the same volume into one row.
            // FirstOrDefaultAsync below keeps only the first row when the files span several
            // volumes. Dividing by 1073741824 (2^30) turns bytes into gigabytes.
            var q = @"SELECT DISTINCT
                CAST(vs.total_bytes / 1073741824.0 AS DECIMAL(8,2)) AS TotalGB,
                CAST(vs.available_bytes / 1073741824.0 AS DECIMAL(8,2)) AS FreeGB,
                CAST((vs.available_bytes * 100.0) / vs.total_bytes AS DECIMAL(5,2)) AS FreePercent
                FROM sys.master_files mf
                CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) vs";
            var result = await db.Database.SqlQueryRaw<DbMemoryData>(q).FirstOrDefaultAsync();
            // Each size is cut to whole gigabytes before scaling back to bytes, so a TotalGB of
            // 98.35 becomes 98 × 1024³. Usage is 100 minus FreePercent, cut to a byte: 85.69 free
            // gives 14.31, stored as 14. With no row every figure falls back to 0, so usage comes
            // out as 100.
            return new ServerMemoryDto
            {
                DbTotalMemory = (long)(result?.TotalGB ?? 0m) * 1024L * 1024L * 1024L,
                DbUsedMemory = (long)((result?.TotalGB ?? 0m) - (result?.FreeGB ?? 0m)) * 1024L * 1024L * 1024L,
                DbFreeMemory = (long)(result?.FreeGB ?? 0m) * 1024L * 1024L * 1024L,
                DbUsagePercentage = (byte)(100 - (double?)(result?.FreePercent ?? 0m))
            };
        }
    }
}
