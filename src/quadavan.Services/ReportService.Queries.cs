/*
 * Holds the query pieces that the access reports share. GetUserPermissionInfoAsync turns the
 * UserId parameter into a region permission. QueryMellalioAssigns pairs each non-deleted access
 * group with the non-deleted cardholders mapped to it, either directly or through their UAG. The
 * two QueryCardholderMellalioAssigns overloads narrow those pairs, one by region and device type
 * and the other by cardholder and output limit, and QueryCardholderDeviceAccess reshapes the
 * second per cardholder. Every query method returns an IQueryable over the caller's context, so
 * nothing runs until the caller enumerates it while that context is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.ObjectMapping;
using Microsoft.Extensions.DependencyInjection;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The shared queries of ReportService's access reports, which no piece of ReportService has:
    /// the requesting operator's region permission, the cardholders' access group (MELLALIO)
    /// assignments, and the credentials programmed in the controllers.
    /// </summary>
    public partial class ReportService
    {
        /// <summary>
        /// Maps the region occupancy rows to their DTO (GetRegionOccupancyRecords); ABP injects the
        /// registered mapper when the service is resolved.
        /// </summary>
        public IObjectMapper ObjectMapper { get; set; } = NullObjectMapper.Instance;

        /// <summary>
        /// The report's operator (UserId parameter, which ReportsAppService adds) and the regions
        /// they may see; without an operator, no region and no full access.
        /// </summary>
        private async Task<UserPermissionInfo> GetUserPermissionInfoAsync(IList<ActionParameter> parameters)
        {
            // When the parameter list is null, the null-conditional call yields null, and the
            // pattern below handles that case together with a missing, zero or negative id.
            var userId = parameters?.ParseParameterNumber(ActionParameterType.UserId);
            if (userId is null or <= 0)
            {
                // A permission with no full access and an empty region list makes the region
                // filter in QueryCardholderMellalioAssigns keep no rows.
                return new UserPermissionInfo { FullAccess = false, RegionIds = new List<int>() };
            }
            // The permission manager is resolved from the service provider on each call.
            var permissionManager = _serviceProvider.GetRequiredService<IServicePermissionManager>();
            return await permissionManager.GetUserLoginPermissionAsync(userId.Value);
        }

        /// <summary>
        /// An access group assignment: Key the access group, Value the cardholder holding it
        /// directly or through their UAG.
        /// </summary>
        internal class MellalioAssign
        {
            public MellalioAssignKey Key { get; set; }
            public MellalioAssignValue Value { get; set; }
        }

        internal class MellalioAssignKey
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int ControllerId { get; set; }
            public string ControllerAccessGroupName { get; set; }
        }

        /// <summary>
        /// UserNumber is 0 when the cardholder has no user number on the group's controller,
        /// because FirstOrDefault of an int yields 0. QueryConfig is null when no door group device
        /// with the group's door group number has a config. AccessDisabled is true only when the
        /// cardholder has at least one non-deleted credential and none of those has CardStatus
        /// false. A cardholder with no credentials gets false.
        /// </summary>
        internal class MellalioAssignValue
        {
            public int Id { get; set; }
            public string FullName { get; set; }
            public bool? AccessDisabled { get; set; }
            public bool? UAGLinked { get; set; }
            public int? UAGId { get; set; }
            public int ControllerId { get; set; }
            public int UserNumber { get; set; }
            public string QueryConfig { get; set; }
        }

        private static IQueryable<MellalioAssign> QueryMellalioAssigns(quadavanDbContext db)
        {
            // Cardholders are cross-joined and then filtered by the where clause. A cardholder
            // whose UAGLinked is not true matches only MellalioToCardHolder rows whose PrimaryId
            // is their own Id. A UAG-linked cardholder matches only MellalioToUag rows whose
            // PrimaryId is their UAGId. This gives each cardholder a single mapping path. The
            // ordering ends with the cardholder Id so that a later Take cuts at a stable point.
            return from map in db.ControllerAccessGroupMappings
                   join mellalio in db.ControllerAccessGroups.Where(m => m.IsDeleted == false) on map.SecondaryId equals mellalio.Id
                   from cardholder in db.CardHolders.Where(c => c.IsDeleted == false)
                   where (map.MapType == MELLALIOMapType.MellalioToCardHolder && cardholder.UAGLinked != true && map.PrimaryId == cardholder.Id) ||
                         (map.MapType == MELLALIOMapType.MellalioToUag && cardholder.UAGLinked == true && map.PrimaryId == cardholder.UAGId)
                   orderby mellalio.Name, cardholder.LastName, cardholder.Id
                   select new MellalioAssign
                   {
                       // Name and ControllerAccessGroupName both carry the group name here.
                       // QueryCardholderDeviceAccess keeps that name while it swaps Id for the
                       // cardholder's.
                       Key = new MellalioAssignKey
                       {
                           Id = mellalio.Id,
                           Name = mellalio.Name,
                           ControllerId = mellalio.ControllerId,
                           ControllerAccessGroupName = mellalio.Name
                       },
                       Value = new MellalioAssignValue
                       {
                           Id = cardholder.Id,
                           FullName = cardholder.FirstName + " " + cardholder.LastName,
                           AccessDisabled = db.ControllerCredentials.Any(c => c.CardHolderId == cardholder.Id && c.IsDeleted == false)
                               && !db.ControllerCredentials.Any(c => c.CardHolderId == cardholder.Id && c.IsDeleted == false && c.CardStatus == false),
                           UAGLinked = cardholder.UAGLinked,
                           UAGId = cardholder.UAGId,
                           ControllerId = mellalio.ControllerId,
                           UserNumber = (from cred in db.Credentials
                                         join userNumber in db.UserNumbers on cred.Id equals userNumber.CredentialId
                                         where cred.CardHolderId == cardholder.Id && userNumber.ControllerId == mellalio.ControllerId
                                         select userNumber.UserNo).FirstOrDefault(),
                           QueryConfig = db.Devices
                               .Where(d => d.ParentId == mellalio.ControllerId && d.Type == DeviceType.DoorGroup && d.Address == mellalio.DoorGroupNo)
                               .SelectMany(d => d.DeviceConfigs).Select(c => c.ConfigData).FirstOrDefault()
                       }
                   };
        }

        /// <summary>
        /// The assignments in the operator's regions (all for full access), limited to the access
        /// groups that reach the device type asked for.
        /// </summary>
        private IQueryable<MellalioAssign> QueryCardholderMellalioAssigns(AccessDeviceType accessDevice, UserPermissionInfo permission, quadavanDbContext db)
        {
            // The filters below compose onto the query without running it.
            var query = QueryMellalioAssigns(db);
            if (!permission.FullAccess)
            {
                // A null region list counts as empty, so a restricted operator without regions
                // sees no assignments.
                var regionIds = permission.RegionIds ?? new List<int>();
                // The region is checked through a subquery on the access group by Id because the
                // key carries no region. A group without a region never passes this filter.
                query = query.Where(x => db.ControllerAccessGroups.Any(m => m.Id == x.Key.Id && m.RegionId != null && regionIds.Contains(m.RegionId.Value)));
            }
            // Each device type keeps only the groups whose matching group number is positive. Any
            // other AccessDeviceType value leaves the query unfiltered by type.
            switch (accessDevice)
            {
                case AccessDeviceType.DoorsLifts:
                    query = query.Where(x => db.ControllerAccessGroups.Any(m => m.Id == x.Key.Id && m.DoorGroupNo > 0));
                    break;
                case AccessDeviceType.Floors:
                    query = query.Where(x => db.ControllerAccessGroups.Any(m => m.Id == x.Key.Id && m.FloorGroupNo > 0));
                    break;
                case AccessDeviceType.Areas:
                    query = query.Where(x => db.ControllerAccessGroups.Any(m => m.Id == x.Key.Id && m.AlarmGroupNo > 0));
                    break;
            }
            return query;
        }

        /// <summary>
        /// The assignments a report asks for: one cardholder (CardholderIdFilter) or all.
        /// </summary>
        private IQueryable<MellalioAssign> QueryCardholderMellalioAssigns(IList<ActionParameter> parameters, quadavanDbContext db)
        {
            var query = QueryMellalioAssigns(db);
            // A missing, zero or negative cardholder id leaves all cardholders in the query.
            var cardholderId = parameters?.ParseParameterNumber(ActionParameterType.CardholderIdFilter);
            if (cardholderId is > 0)
                query = query.Where(x => x.Value.Id == cardholderId.Value);
            // The limit counts assignment rows, not cardholders. For example, with a limit of 100,
            // a cardholder holding three access groups uses three of those rows.
            return query.Take(GetOutputLimit(parameters));
        }

        /// <summary>
        /// The cardholder device access report's rows: Key the cardholder (Id, access group name),
        /// Value the access group's controller and door group config.
        /// </summary>
        private IQueryable<MellalioAssign> QueryCardholderDeviceAccess(IList<ActionParameter> parameters, quadavanDbContext db)
        {
            // The limit and ordering from the inner query are already applied, so this projection
            // only relabels the rows. Key.Id becomes the cardholder Id while Name stays the access
            // group's name.
            return QueryCardholderMellalioAssigns(parameters, db).Select(x => new MellalioAssign
            {
                Key = new MellalioAssignKey { Id = x.Value.Id, Name = x.Key.Name, ControllerId = x.Key.ControllerId, ControllerAccessGroupName = x.Key.Name },
                Value = x.Value
            });
        }

        /// <summary>
        /// The credentials that belong on the controllers (MustProgram, not deleted) with their
        /// cardholders, ordered by cardholder name.
        /// </summary>
        private IQueryable<AssignedCardRow> QueryAssignedCards(IList<ActionParameter> parameters, quadavanDbContext db)
        {
            // The group join with DefaultIfEmpty is a left join, so a credential without a
            // cardholder still appears, with null name and UAGLinked fields. The credential Id
            // breaks ties between cardholders who share a name. Unlike the assignment queries, no
            // output limit is applied here.
            return from cred in db.ControllerCredentials
                   join cardholder in db.CardHolders on cred.CardHolderId equals cardholder.Id into holders
                   from cardholder in holders.DefaultIfEmpty()
                   where cred.IsDeleted == false && cred.ControllerCardStatus == ControllerCardStatus.MustProgram
                   orderby cardholder.LastName, cardholder.FirstName, cred.Id
                   select new AssignedCardRow
                   {
                       // A null CredentialGroupId is reported as 0.
                       Id = cred.Id,
                       ControllerCardStatus = cred.ControllerCardStatus,
                       CredentialGroupId = cred.CredentialGroupId ?? 0,
                       UAGLinked = cardholder.UAGLinked,
                       CardNo = cred.CardNo,
                       CredentialType = cred.CredentialType,
                       ExtraInfo = cred.ExtraInfo,
                       CardHolderFirstName = cardholder.FirstName,
                       CardHolderLastName = cardholder.LastName,
                       Technology = cred.Technology,
                       ReussiId = cred.ReussiId
                   };
        }

        internal class AssignedCardRow
        {
            public int Id { get; set; }
            public ControllerCardStatus ControllerCardStatus { get; set; }
            public int CredentialGroupId { get; set; }
            public bool? UAGLinked { get; set; }
            public ulong? CardNo { get; set; }
            public ControllerCredentialType CredentialType { get; set; }
            public string ExtraInfo { get; set; }
            public string CardHolderFirstName { get; set; }
            public string CardHolderLastName { get; set; }
            public int Technology { get; set; }
            public string ReussiId { get; set; }
        }
    }
}
