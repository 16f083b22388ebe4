/*
 * Reconciles a holiday's controller assignments with the controllers the current user has staged
 * in the custom map table. Links to controllers that are no longer staged are removed and queued
 * as unassign commands. Staged controllers without a link get a free record number, a new link and
 * an assign command. Each change raises an operator event, and the staged map rows are then
 * switched to the plain holiday map type. The queued commands go to panel comms in one batch after
 * the database work is saved, using _holidayId, _userId, _tenantId and _operatorRegionId as set
 * beforehand.
 */
#pragma warning disable CS0036,CS0067,CS0109,CS0114,CS0115,CS0116,CS0117,CS0162,CS0219,CS0414,CS0464,CS0465,CS0472,CS0612,CS0618,CS0628,CS0649,CS0652,CS0660,CS0661,CS0672,CS0693,CS0728,CS0809,CS0824,CS0825,CS0833,CS0840,CS0849,CS0874,CS0891,CS0926,CS0962,CS1570,CS1572,CS1573,CS1574,CS1580,CS1581,CS1584,CS1591,CS1592,CS1598,CS1689,CS1692,CS1709,CS1711,CS1717,CS1720,CS1723,CS1901,CS1911,CS1970,CS1998,CS2019,CS2029,CS2038,CS2064,CS2065,CS2081,CS2131,CS2153,CS2155,CS2181,CS2212,CS2213,CS2235,CS2257,CS2268,CS2292,CS2328,CS2351,CS2357,CS2436,CS8073,CS8337,CS8346,CS8367,SA0004,SA1000,SA1001,SA1002,SA1003,SA1004,SA1005,SA1006,SA1007,SA1008,SA1009,SA1010,SA1011,SA1012,SA1013,SA1014,SA1015,SA1016,SA1017,SA1018,SA1019,SA1020,SA1021,SA1022,SA1023,SA1024,SA1025,SA1026,SA1027,SA1028,SA1029,SA1000,SA1101,SA1102,SA1103,SA1104,SA1105,SA1106,SA1107,SA1108,SA1110,SA1111,SA1112,SA1113,SA1114,SA1115,SA1116,SA1117,SA1118,SA1119,SA1120,SA1121,SA1122,SA1123,SA1124,SA1125,SA1126,SA1127,SA1128,SA1129,SA1130,SA1131,SA1132,SA1133,SA1134,SA1135,SA1136,SA1137,SA1139,SA1141,SA1200,SA1201,SA1202,SA1203,SA1204,SA1205,SA1206,SA1207,SA1208,SA1209,SA1210,SA1211,SA1212,SA1213,SA1214,SA1215,SA1216,SA1217,SA1300,SA1302,SA1303,SA1304,SA1305,SA1306,SA1307,SA1308,SA1309,SA1310,SA1311,SA1312,SA1313,SA1314,SA1316,SA1400,SA1401,SA1402,SA1403,SA1404,SA1405,SA1406,SA1407,SA1408,SA1410,SA1411,SA1413,SA1414,SA1500,SA1501,SA1502,SA1503,SA1504,SA1505,SA1506,SA1507,SA1508,SA1509,SA1510,SA1511,SA1512,SA1513,SA1514,SA1515,SA1516,SA1517,SA1518,SA1519,SA1520,SA1600,SA1601,SA1602,SA1604,SA1605,SA1606,SA1607,SA1608,SA1609,SA1610,SA1611,SA1612,SA1614,SA1615,SA1616,SA1617,SA1618,SA1619,SA1620,SA1622,SA1623,SA1624,SA1625,SA1626,SA1627,SA1629,SA1633,SA1634,SA1635,SA1636,SA1637,SA1638,SA1640,SA1641,SA1642,SA1643,SA1649,SA1651,SX1101,SX1309
namespace quadavan.Entities
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.DataAnnotations;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Threading.Tasks;
  using Abp.Application.Services.Dto;
  using Abp.AutoMapper;
  using Abp.Authorization;
  using Abp.Collections.Extensions;
  using Abp.Dependency;
  using Abp.Domain.Repositories;
  using Abp.Extensions;
  using Abp.Linq.Extensions;
  using Abp.Organizations;
  using Abp.UI;
  using Microsoft.AspNetCore.Mvc;
  using Microsoft.Data.SqlClient;
  using Microsoft.EntityFrameworkCore;
  using Microsoft.Extensions.Logging;
  using Newtonsoft.Json;
  using quadavan;
  using quadavan.Authorization;
  using quadavan.Configuration;
  using quadavan.MultiTenancy.HostDashboard.Dto;
  using quadavan.ServiceCore.Api;
  using quadavan.ServiceCore.Messages;
  using quadavan.ServiceCore.Shared;
  using quadavan.Services;
  using quadavan.Storage;
  using static quadavan.AppConsts;

  [AbpAuthorize("Pages.Holidays", "Pages.Controllers")]
  public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList,
                                               IWmsHolidaysAppService, ITransientDependency
  {
    public async Task UpdateHolidayControllers()
    {
      // The context lives for the whole method and is disposed on exit, so the pending link
      // changes and the GetDeviceNameBackground lookups share it.
      using var ctx = quadavanServiceDbContext.CreateDbContext();
      // The holiday is itself a row in Devices; if it is missing, nothing is changed, no event is
      // raised and no command is sent.
      var device = await ctx.Devices.FirstOrDefaultAsync(x => x.Id == _holidayId);
      if (device != null)
      {
        // Controller ids the user has staged for this holiday; they form the desired final set of
        // assignments.
        var contIds = await ctx.CustomMaps
          .Where(x => x.MapType == CustomMapType.HolidayController && x.PrimaryId == _userId)
          .Select(x => x.ItemId).ToListAsync();

        // Reset so that commands from an earlier call on this instance are not sent again.
        _configHolidays = [];

        // The inner join on Devices keeps only links whose device row exists, and the filter
        // narrows them to this holiday, giving its current assignments.
        var links = await ctx.TimezoneHolidayLinks
                             .Join(ctx.Devices,
                                   link => link.DeviceId,
                                   dev => dev.Id,
                                   (link, dev) => new { link, dev }).Where(x => x.link.DeviceId == _holidayId)
                             .Select(x => x.link)
                             .ToListAsync();
        foreach (var link in links)
        {
          // A link whose controller is not staged is dropped; for example, with current links to
          // controllers 3 and 5 and staged {5, 7}, the link to 3 is removed.
          if (!contIds.Contains(link.ControllerId))
          {
            _logger.LogInformation("Delele holiday {id} from controller {cid}", _holidayId, link.ControllerId);

            await EventServiceClient.RaiseOperatorEventAsync(EventCode.DataModification,
                                                             _userId,
                                                             $"{L("Deleted")} {device.Name} from {L("Controller")} {GetDeviceNameBackground(link.ControllerId, ctx)}",
                                                             _operatorRegionId);
            // The removal is only tracked here and reaches the database at the next
            // SaveChangesAsync.
            ctx.TimezoneHolidayLinks.Remove(link);

            // The device uid is built from the controller id and the link's record number, which
            // identifies the slot the panel should clear.
            _configHolidays.Add(new()
            {
              ConfigCommand = ConfigCommand.Unassign,
              DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, link.ControllerId, link.RecordNo)
            });
          }
        }

        var ids = new List<int>();
        foreach (var id in contIds)
        {
          // Only staged controllers with no existing link are added; in the example above, 7 gets
          // a new link while 5 is left as is.
          if (links.Find(s => s.ControllerId == id) == null)
          {
            // A result of zero or less means no free slot on that controller, which leads to the
            // toast below instead of a new link.
            int hid = await GetNextAvailableNumber(ctx, id);
            if (hid > 0)
            {
              _logger.LogInformation("Add holiday {id} to controller {cid}", _holidayId, id);
              await EventServiceClient.RaiseOperatorEventAsync(EventCode.DataModification,
                                                               _userId,
                                                               $"{L("Added")} {device.Name} {L("To")} {L("Controller")} {GetDeviceNameBackground(id, ctx)}",
                                                               _operatorRegionId);
              await ctx.TimezoneHolidayLinks.AddAsync(new()
              {
                RecordNo = hid,
                ControllerId = id,
                DeviceId = _holidayId
              });
              _configHolidays.Add(new()
              {
                ConfigCommand = ConfigCommand.Assign,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, id, hid)
              });
            }
            else
            {
              // The user is told through a localised toast resource, and processing carries on
              // with the next controller.
              await NotificationServiceClient.NotifyToastMessageAsync(
                new()
                {
                  UserId = _userId,
                  TenantId = _tenantId,
                  ResourceTextMessage = "UnableToAssignToControllers"
                });
            }
          }

          // Every staged id is collected, whether it was added, refused or already linked.
          ids.Add(id);
          if (ids.Count == 10) // avoid exceeding parameter limit
          {
            // Each batch of ten ids goes to UpdateCustomMapList, and the link changes tracked so
            // far are saved together with it.
            await UpdateCustomMapList(ctx, ids);
            ids.Clear();
            await ctx.SaveChangesAsync();
          }
        }

        // The interpolated values become SQL parameters; the statement runs at once, outside
        // change tracking, and moves all of this user's staged holiday-controller rows to the
        // holiday map type.
        await ctx.Database.ExecuteSqlInterpolatedAsync($"update UmsCustomMap set MapType = {(int)CustomMapType.Holiday} where PrimaryId = {_userId} and MapType = {(int)CustomMapType.HolidayController}");
        // Saves the link changes tracked since the last batch save.
        await ctx.SaveChangesAsync();

        // Commands are sent only after saving, so panels receive changes that are already stored;
        // with no changes, no request is made.
        if (!_configHolidays.IsNullOrEmpty())
        {
          await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configHolidays);
        }
      }
    }
  }
}
