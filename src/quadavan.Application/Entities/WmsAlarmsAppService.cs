/*
 * Serves the alarm pages: it lists and counts alarms, and it acknowledges or deletes single alarms
 * or batches of them. GetAllQuery builds the shared alarm query, which joins each alarm header
 * (limited to the user's regions) with its transactions and with the current user's AlarmUncheck
 * map rows; paging, counting and the base-class selection overrides all use it. Single actions
 * call AlarmServiceClient and send an audit entry only when the call succeeds. Batch actions first
 * record the chosen ids and the user, tenant and response in instance fields. They then hook the
 * current unit of work's Completed event, so the background loop runs only after the request's
 * changes are done. That loop reads the user's MappedAlarms rows through its own DbContext.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Runtime;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using AutoMapper.Internal.Mappers;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using Abp.Domain.Entities;
using quadavan.Services;
using Abp.Collections.Extensions;
using quadavan.Auditing;
using quadavan.Authorization;
using Microsoft.AspNetCore.Mvc;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using Microsoft.AspNetCore.RateLimiting;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Alarms)]
    public partial class WmsAlarmsAppService : quadavanCommonListAppServiceBase, IWmsAlarmsAppService
    {
        /// <summary>
        /// Used only by GetAlarmForEdit to attach the maps linked to an alarm's UID.
        /// </summary>
        private readonly IWmsMapsAppService _wmsMapsAppService;
        private readonly IRepository<AlarmHeader> _alarmRepository;
        private readonly IRepository<AlarmTransaction> _alarmTransactionRepository;
        /// <summary>
        /// Acknowledgement text saved by AckSelectedItems so that ProcessBatchAckBackgound can send
        /// it after the request has ended.
        /// </summary>
        private string _response;

        public WmsAlarmsAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager, IServicePermissionManager servicePermissionManager, IWmsMapsAppService wmsMapsAppService, IRepository<Device> deviceRepository, IRepository<AlarmHeader> alarmRepository, IRepository<AlarmTransaction> alarmTransactionRepository, IRepository<CustomMap> customMapRepository) : base(listAppService, customMapRepository)
        {
            // The batch methods later hook this manager's Current unit of work, so it has to be
            // set here.
            _unitOfWorkManager = unitOfWorkManager;
            _wmsMapsAppService = wmsMapsAppService;
            _alarmRepository = alarmRepository;
            _alarmTransactionRepository = alarmTransactionRepository;
            _servicePermissionManager = servicePermissionManager;
            _deviceRepository = deviceRepository;
        }

        /// <summary>
        /// Returns the device types whose localized declared name contains the filter, ignoring
        /// case; a null, empty or whitespace filter returns an empty list.
        /// </summary>
        private List<DeviceType> FilterToDeviceType(string filter) 
        {
            var types = new List<DeviceType>();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                foreach (DeviceType t in Enum.GetValues(typeof(DeviceType)))
                {
                    // Skips every type at or above Peripherals, and also Alarms, Operator and
                    // Error, so these can never be matched by name.
                    if (!(t >= DeviceType.Peripherals || t == DeviceType.Alarms || t == DeviceType.Operator || t == DeviceType.Error)) 
                    { 
                        if (L(t.DeclaredName()).Contains(filter, StringComparison.OrdinalIgnoreCase)) 
                        {
                            types.Add(t); 
                        }
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// Same matching as FilterToDeviceType, but over every EventCode value with no exclusions,
        /// and it compares against the localized enum ToString name rather than DeclaredName.
        /// </summary>
        private List<EventCode> FilterToEventCode(string filter)
        {
            var types = new List<EventCode>();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                foreach (EventCode t in Enum.GetValues(typeof(EventCode)))
                {
                    if (L(t.ToString()).Contains(filter, StringComparison.OrdinalIgnoreCase))
                    {
                        types.Add(t);
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// Builds the unexecuted query behind listing, counting and selection; callers add sorting,
        /// paging or Select before it runs. A null AlarmState keeps headers in every state.
        /// </summary>
        private async Task<IQueryable<AlarmViewDto>> GetAllQuery(GetAlarmsInput input)
        {
            // Region ids from the base class limit which alarm headers GetAllAlarmHeaders returns.
            var fitleredRegionIds = await GetRegionIdsFilterAsync();
            // The current user's id; only this user's AlarmUncheck rows set Uncheck.
            var userId = GetUserId(false);
            // decodedFilter starts as the raw filter text and is what the description match in the
            // query compares against.
            var decodedFilter = input.Filter;
            if (!string.IsNullOrEmpty(input.Filter))
            {
                var matchedTypes = FilterToDeviceType(decodedFilter);
                if (matchedTypes.Any())
                {
                    decodedFilter = string.Empty;
                }
                var matchedEvents = FilterToEventCode(decodedFilter);
                if (matchedEvents.Any())
                {
                    decodedFilter = string.Empty;
                }
                // Left join to transactions yields one row per transaction returned by
                // GetAllAlarmTrans. A header without one still appears, at its own creation time,
                // with no description, priority 0 and EventCode.Undefined. Uncheck is true only when
                // the current user has an AlarmUncheck map for the alarm.
                var query = from p in GetAllAlarmHeaders(fitleredRegionIds) where input.AlarmState == null ? true : (p.AlarmState == input.AlarmState)
                            join c in GetAllAlarmTrans() on p.Id equals c.AlarmHeaderId into gc from c in gc.DefaultIfEmpty()
                            where string.IsNullOrEmpty(decodedFilter) ||
                            c.AlarmDescription.ToLower().Contains(decodedFilter.ToLower()) ||
                            (matchedTypes.Any() ? matchedTypes.Contains(UidHelper.GetDeviceType(c.AlarmUid)) : false) ||
                            (matchedEvents.Any() ? matchedEvents.Contains(c.EventCode) : false)
                            join cp in _customMapRepository.GetAll() on p.Id equals cp.ItemId into cpDefault from cp in cpDefault.Where(x => x.MapType == MapType.AlarmUncheck && x.PrimaryId == userId).DefaultIfEmpty()
                            select new AlarmViewDto
                            {
                                Id = p.Id,
                                AlarmUid = p.AlarmUid,
                                CreationTime = (DateTime?)c.CreationTime ?? p.CreationTime,
                                AlarmDescription = c.AlarmDescription,
                                AlarmState = p.AlarmState,
                                Priority = (short?)c.Priority ?? 0,
                                EventCode = (EventCode?)c.EventCode ?? EventCode.Undefined,
                                Uncheck = cp == null ? false : true
                            };
                return query;
            }
            else
            {
                // With no filter, the join and projection are the same minus the description,
                // device type and event conditions. A field added to AlarmViewDto has to be added
                // to both projections.
                var query = from p in GetAllAlarmHeaders(fitleredRegionIds) where input.AlarmState == null ? true : (p.AlarmState == input.AlarmState)
                join c in GetAllAlarmTrans() on p.Id equals c.AlarmHeaderId into gc from c in gc.DefaultIfEmpty()
                join cp in _customMapRepository.GetAll() on p.Id equals cp.ItemId into cpDefault from cp in cpDefault.Where(x => x.MapType == MapType.AlarmUncheck && x.PrimaryId == userId).DefaultIfEmpty()
                select new AlarmViewDto
                {
                    Id = p.Id,
                    AlarmUid = p.AlarmUid,
                    CreationTime = (DateTime?)c.CreationTime ?? p.CreationTime,
                    AlarmDescription = c.AlarmDescription,
                    AlarmState = p.AlarmState,
                    Priority = (short?)c.Priority ?? 0,
                    EventCode = (EventCode?)c.EventCode ?? EventCode.Undefined,
                    Uncheck = cp == null ? false : true
                };
                return query;

            }
        }

        /// <summary>
        /// Returns one page of the shared query. totalCount is taken from the unpaged query, so it
        /// counts joined rows, one per transaction, not distinct headers.
        /// </summary>
        public async Task<PagedResultDto<AlarmViewDto>> GetAll(GetAlarmsInput input)
        {
            var query = await GetAllQuery(input);

            // Sorting is a dynamic LINQ string. Null or empty becomes "Priority asc"; a value such
            // as "CreationTime desc" is passed through as given.
            var pagedAndFilteredAlarms = query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Priority asc" : input.Sorting)
                .PageBy(input);

            var totalCount = await query.CountAsync();
            var res = await pagedAndFilteredAlarms.ToListAsync();
            foreach (var alarm in res) 
            {
                // Times read from the database are marked as UTC before they are returned.
                alarm.CreationTime = CommonHelper.ApplyUtcDateTimeKind(alarm.CreationTime).Value;
            }
            return new PagedResultDto<AlarmViewDto>(totalCount, res);
        }

        /// <summary>
        /// Forwards to the base UpdateSelectAll and also passes whether the filter holds any
        /// non-whitespace text.
        /// </summary>
        public async Task<int> SelectAll(GetAlarmsInput input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms)]
        public async Task<AlarmEditDto> GetAlarmForEdit(EntityDto input)
        {
            // An id with no header throws a UserFriendlyException with code 5 and the
            // RecordNotExists text.
            var alarm = await _alarmRepository.FirstOrDefaultAsync(input.Id);
            if (alarm == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }
            var res = ObjectMapper.Map<AlarmEditDto>(alarm);
            // The device type is derived from the alarm UID, not stored on the header.
            res.DeviceType = UidHelper.GetDeviceType(res.AlarmUid);
            res.AlarmTransactions = ObjectMapper.Map<IList<AlarmTransactionDto>>(await _alarmTransactionRepository.GetAll().Where(e => e.AlarmHeaderId == alarm.Id).ToListAsync());
            foreach (var a in res.AlarmTransactions)
            {
                a.CreationTime = CommonHelper.ApplyUtcDateTimeKind(a.CreationTime).Value;
                // EventCode comes from the transaction whose AlarmIndex equals the header's. If
                // several match, the last one in the list wins; if none match, the mapped value
                // stays.
                if (a.AlarmIndex == alarm.AlarmIndex)
                {
                    res.EventCode = (int)a.EventCode;
                }
            }
            // Linked maps are looked up by the alarm's UID through the maps service.
            res.LinkMaps = await _wmsMapsAppService.GetDeviceMaps(alarm.AlarmUid);
            return res;
        }

        /// <summary>
        /// Returns the header ids that a batch acknowledge or delete acts on, based on
        /// _decodedFilter and the stored selection type. In the branches that join transactions, an
        /// id can appear once per matching transaction row.
        /// </summary>
        private async Task<IQueryable<int>> GetMappingQuery() 
        {
            var fitleredTenants = await GetTenantIdsFilterAsync(true);
            var fitleredRegionIds = await GetRegionIdsFilterAsync();
            // An AlarmDaily selection takes every header in the region regardless of state. Any
            // other selection takes only UnAcked headers that carry the user's AlarmUncheck row.
            var isUncheckedOnly = await GetSelectionType() == DeviceType.AlarmDaily ? false : true;
            var decodedFilter = _decodedFilter;
            if (!string.IsNullOrEmpty(_decodedFilter))
            {
                var matchedTypes = FilterToDeviceType(decodedFilter);
                if (matchedTypes.Any())
                {
                    decodedFilter = string.Empty;
                }
                var matchedEvents = FilterToEventCode(decodedFilter);
                if (matchedEvents.Any())
                {
                    decodedFilter = string.Empty;
                }
                // Filtered and unchecked: the user's AlarmUncheck row must exist (cp != null) and
                // the row must also match the filter.
                if (isUncheckedOnly) 
                {
                    var userId = GetUserId(false);
                    var deviceMaps = from p in GetAllAlarmHeaders(fitleredRegionIds) where p.AlarmState == AlarmState.UnAcked 
                                     join c in GetAllAlarmTrans() on p.Id equals c.AlarmHeaderId into gc from c in gc.DefaultIfEmpty()
                                     join cp in _customMapRepository.GetAll() on p.Id equals cp.ItemId into cpDefault
                                     from cp in cpDefault.Where(x => x.MapType == MapType.AlarmUncheck && x.PrimaryId == userId).DefaultIfEmpty()
                                     where cp != null && 
                                     (string.IsNullOrEmpty(decodedFilter) || 
                                     c.AlarmDescription.ToLower().Contains(decodedFilter.ToLower()) ||
                                     (matchedTypes.Any() ? matchedTypes.Contains(UidHelper.GetDeviceType(c.AlarmUid)) : false) ||
                                     (matchedEvents.Any() ? matchedEvents.Contains(c.EventCode) : false))
                                     select p.Id;
                    return deviceMaps;
                }
                else
                {
                    // Filtered with AlarmDaily: the filter conditions apply, but AlarmState is not
                    // restricted.
                    var deviceMaps = from p in GetAllAlarmHeaders(fitleredRegionIds)
                                     join c in GetAllAlarmTrans() on p.Id equals c.AlarmHeaderId into gc from c in gc.DefaultIfEmpty()
                                     where string.IsNullOrEmpty(decodedFilter) ||
                                           c.AlarmDescription.ToLower().Contains(decodedFilter.ToLower()) ||
                                           (matchedTypes.Any() ? matchedTypes.Contains(UidHelper.GetDeviceType(c.AlarmUid)) : false) ||
                                           (matchedEvents.Any() ? matchedEvents.Contains(c.EventCode) : false)
                                     select p.Id;
                    return deviceMaps;
                }
            }
            else
            {
                // No filter and unchecked: an inner join keeps only UnAcked headers that have the
                // user's AlarmUncheck row.
                if (isUncheckedOnly)
                {
                    var userId = GetUserId(false);
                    var deviceMaps = from p in GetAllAlarmHeaders(fitleredRegionIds)
                                     join cp in _customMapRepository.GetAll() on p.Id equals cp.ItemId
                                     where p.AlarmState == AlarmState.UnAcked && cp.MapType == MapType.AlarmUncheck && cp.PrimaryId == userId
                                     select p.Id;
                    return deviceMaps;
                }
                else
                {
                    // No filter with AlarmDaily: every header id in the user's regions.
                    var deviceMaps = from p in GetAllAlarmHeaders(fitleredRegionIds)
                        select p.Id;
                    return deviceMaps;
                }
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms_Delete)]
        public async Task Delete(EntityDto input)
        {
            // An unknown id does nothing and raises no error.
            var alarm = await _alarmRepository.FirstOrDefaultAsync(input.Id);
            if (alarm != null)
            {
                // The description of the first transaction found is used only for the audit entry;
                // with no transactions it is null.
                var alarmDesc = _alarmTransactionRepository.GetAll().Where(e => e.AlarmHeaderId == alarm.Id).Select(x => x.AlarmDescription).FirstOrDefault();
                var auditHelper = new AlarmAuditHelper();
                // The audit type is chosen from the state before deletion: UnAcked gives
                // AlarmsUnAcked, and any other state gives AlarmsFollowUp.
                auditHelper.InitAlarmAudit(alarm.AlarmState == AlarmState.UnAcked ? AlarmType.AlarmsUnAcked : AlarmType.AlarmsFollowUp, new AlarmViewDto() { Id = alarm.Id, AlarmDescription = alarmDesc }, (int)GetCurrentUser().Id, DbActionType.Deleted);
                // The audit is sent only when the alarm service reports success.
                var result = await AlarmServiceClient.DeleteAlarm(alarm.AlarmUid);
                if (result)
                {
                    await auditHelper.SendAuditLog();
                }
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms_Delete)]
        public async Task DeleteSelectedItems()
        {
            // The handler fires when the current unit of work completes, so the background delete
            // runs after this request's work is done.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };
            // The user and tenant are copied into fields because the background run has no request
            // session to read them from.
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            // At most Common.MaxGetCountPerDb ids are taken and handed to the list service.
            var fitleredItems = await (await GetMappingQuery()).Take(Common.MaxGetCountPerDb).ToListAsync();
            await _listAppService.StartExecute(fitleredItems);
        }

        private async Task ProcessBatchDeleteBackgound()
        {

            // Uses its own context because it runs after the request's unit of work has completed.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The ids to process are the ItemIds of this user's MappedAlarms rows.
                var items = await db.CustomMaps.Where(x => x.MapType == MapType.MappedAlarms && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();            
                foreach (var id in items)
                {
                    // Stays true when the header is already gone, so missing alarms are still
                    // passed to ClearInProgessList.
                    var uncheckAlarm = true;
                    var alarm = await db.AlarmHeaders.FirstOrDefaultAsync(x => x.Id == id);
                    if (alarm != null)
                    {
                        if (await AlarmServiceClient.DeleteAlarm(alarm.AlarmUid))
                        {
                            var alarmDesc = db.AlarmTransactions.Where(e => e.AlarmHeaderId == alarm.Id).Select(x => x.AlarmDescription).FirstOrDefault();
                            // Unlike Delete, no audit is sent when the alarm has no transaction
                            // description.
                            if (!string.IsNullOrEmpty(alarmDesc))
                            {
                                var auditHelper = new AlarmAuditHelper();
                                auditHelper.InitAlarmAudit(alarm.AlarmState == AlarmState.UnAcked ? AlarmType.AlarmsUnAcked : AlarmType.AlarmsFollowUp, new AlarmViewDto() { Id = alarm.Id, AlarmDescription = alarmDesc }, _userId, DbActionType.Deleted);
                                await auditHelper.SendAuditLog();
                            }
                        }
                        else 
                        {
                            // When the service refuses the delete, the id is left out of the batch
                            // passed to ClearInProgessList.
                            uncheckAlarm = false;
                        }
                    }
                    if (uncheckAlarm) mapList.Add(id);
                    // Every Common.MaxFetchPerDb accepted ids are passed to ClearInProgessList and
                    // the list restarts; the check runs after each id, whether or not it was
                    // added.
                    if (mapList.Count == Common.MaxFetchPerDb)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                }
                // The closing call after the loop passes null instead of a list.
                await ClearInProgessList(db, null);
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms_Edit)]
        public async Task AckAlarm(AlarmAckDto input)
        {
            var alarm = await _alarmRepository.FirstOrDefaultAsync(input.Id);
            if (alarm != null)
            {
                var alarmDesc = _alarmTransactionRepository.GetAll().Where(e => e.AlarmHeaderId == alarm.Id).Select(x => x.AlarmDescription).FirstOrDefault();
                var auditHelper = new AlarmAuditHelper();
                // Same audit as Delete, but it also carries the alarm UID and the user's response
                // text and is marked Modified.
                auditHelper.InitAlarmAudit(alarm.AlarmState == AlarmState.UnAcked ? AlarmType.AlarmsUnAcked : AlarmType.AlarmsFollowUp, new AlarmViewDto() { Id = alarm.Id, AlarmUid = alarm.AlarmUid, AlarmDescription = alarmDesc }, input.Response, (int)GetCurrentUser().Id, DbActionType.Modified);
                // The audit is sent only if the acknowledge message to the alarm service returns
                // true.
                var result = await AlarmServiceClient.AcknowledgeAlarm(new AcknowledgeAlarmMsg() { UserId = (int)GetCurrentUser().Id, AlarmUid = alarm.AlarmUid, ResponseText = input.Response });
                if (result)
                {
                    await auditHelper.SendAuditLog();
                }
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms_Edit)]
        public async Task AckSelectedItems(AlarmAckDto input)
        {
            // Works like DeleteSelectedItems, but on completion it starts the acknowledge loop
            // instead.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchAckBackgound);
            };
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            // The response text must be stored before the unit of work completes, because the
            // background loop reads it from this field.
            _response = input.Response;
            var fitleredItems = await (await GetMappingQuery()).Take(Common.MaxGetCountPerDb).ToListAsync();
            await _listAppService.StartExecute(fitleredItems);
        }

        private async Task ProcessBatchAckBackgound()
        {

            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var items = await db.CustomMaps.Where(x => x.MapType == MapType.MappedAlarms && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();               
                foreach (var id in items)
                {
                    var uncheckAlarm = true;
                    var alarm = await db.AlarmHeaders.FirstOrDefaultAsync(x => x.Id == id);
                    if (alarm != null)
                    {
                        // Each alarm is acknowledged as the stored user with the stored response;
                        // a false result keeps the id out of the cleared batch.
                        if (await AlarmServiceClient.AcknowledgeAlarm(new AcknowledgeAlarmMsg() { UserId = _userId, AlarmUid = alarm.AlarmUid, ResponseText = _response }))
                        {
                            var alarmDesc = db.AlarmTransactions.Where(e => e.AlarmHeaderId == alarm.Id).Select(x => x.AlarmDescription).FirstOrDefault();
                            // Unlike the batch delete, the audit is sent even when the description
                            // is null or empty.
                            var auditHelper = new AlarmAuditHelper();
                            auditHelper.InitAlarmAudit(alarm.AlarmState == AlarmState.UnAcked ? AlarmType.AlarmsUnAcked : AlarmType.AlarmsFollowUp, new 
                            AlarmViewDto() { Id = alarm.Id, AlarmUid = alarm.AlarmUid, AlarmDescription = alarmDesc }, _response, _userId, DbActionType.Modified);
                            await auditHelper.SendAuditLog();
                        }
                        else 
                        {
                            uncheckAlarm = false;
                        }
                    }
                    if (uncheckAlarm) mapList.Add(id);
                    if (mapList.Count == Common.MaxFetchPerDb)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                }
                await ClearInProgessList(db, null);
            }
        }

        /// <summary>
        /// Both counts run the shared query with no filter, UnAcked for the unacknowledged count
        /// and Acked for the follow-up count. Each counts joined transaction rows.
        /// </summary>
        public async Task<AlarmCountsDto> GetAlarmCounts()
        {
            var input = new GetAlarmsInput() { AlarmState = AlarmState.UnAcked };
            var unackedCount = await (await GetAllQuery(input)).CountAsync();
            input.AlarmState = AlarmState.Acked;
            var followCount = await (await GetAllQuery(input)).CountAsync();
            return new AlarmCountsDto() { FollowUpCount =  followCount, UnacknowledgedCount = unackedCount };
        }

        [AbpAuthorize(AppPermissions.Pages_Alarms_Delete)]
        public async Task DeleteAll()
        {
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            var regionIds = await GetRegionIdsFilterAsync();
            // A user with no region restriction deletes everything through a single tenant-wide
            // alarm UID.
            if (regionIds.IsNullOrEmpty())
            {
                // A host session with no tenant uses tenant id 0 in the UID.
                int tenantId = _tenantId.HasValue ? _tenantId.Value : 0;
                string allAlarmUid = UidHelper.BuildDeviceUid(DeviceType.AlarmAll, 0, tenantId);

                // Audit trail for delete all
                var auditHelper = new AlarmAuditHelper();
                auditHelper.InitAlarmAudit(AlarmType.AlarmsAll, new AlarmViewDto() { AlarmUid = allAlarmUid, AlarmDescription = string.Empty }, _userId, DbActionType.Deleted);
                // Here the audit is sent before the delete call and whatever its result.
                await auditHelper.SendAuditLog();
                await AlarmServiceClient.DeleteAlarm(allAlarmUid);
            }
            else 
            {
                // Region-limited users collect the ids of UnAcked and then Acked alarms; headers
                // in any other state are not included.
                var input = new GetAlarmsInput() { AlarmState = AlarmState.UnAcked };
                var deleteIds =  await (await GetAllQuery(input))
                                        .Select(x => x.Id)
                                        .ToListAsync();
                input.AlarmState = AlarmState.Acked;
                deleteIds.AddRange( await (await GetAllQuery(input))
                                        .Select(x => x.Id)
                                        .ToListAsync());

                using var db = quadavanServiceDbContext.CreateDbContext();
                // Remove the cached selected list
                var sql = "delete from UmsCustomMap where PrimaryId = @PrimaryId and (MapType = @MapType1 or MapType = @MapType2)";
                var param = new object[] { new SqlParameter("@PrimaryId", (object)_userId), new SqlParameter("@MapType1", (int)MapType.NetworkConnectionActive), new SqlParameter("@MapType2", (int)MapType.MappedAlarms) };
                await db.Database.ExecuteSqlRawAsync(sql, param);
                await db.SaveChangesAsync();
                // Writes one MappedAlarms row per collected id; ProcessBatchDeleteBackgound later
                // reads these rows for _userId.
                foreach (var id in deleteIds)
                {
                    sql = "insert into UmsCustomMap (CreationTime, PrimaryId, MapType, ItemId) values (@CreationTime, @PrimaryId, @MapType, @ItemId)";
                    param = new object[] { new SqlParameter("@CreationTime", (object)DateTime.UtcNow), new SqlParameter("@PrimaryId", (object)_userId), new SqlParameter("@MapType", (int)MapType.MappedAlarms), new SqlParameter("@ItemId", (object)id) };
                    await db.Database.ExecuteSqlRawAsync(sql, param);
                }
                await db.SaveChangesAsync();
                // The background delete starts only after the current unit of work completes.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
                };
            }
        }

        /// <summary>
        /// filterParam must be a GetAlarmsInput; any other type leaves input null, and reading
        /// AlarmState then throws. Only AlarmState is kept, so the count ignores the filter text.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T filterParam)
        {
            var input = filterParam as GetAlarmsInput;
            var query = await GetAllQuery(new GetAlarmsInput() { AlarmState = input.AlarmState });
            return await query.CountAsync();
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetAlarmsInput;
            // Keeps the caller's filter and sorting, and takes the first Common.MaxGetCountPerDb
            // rows from offset 0.
            var query = (await GetAllQuery(input))
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Priority asc" : input.Sorting)
                .PageBy(new PagedResultRequestDto() { MaxResultCount = Common.MaxGetCountPerDb, SkipCount = 0 });
            // Full rows are loaded and then reduced to their ids in memory.
            return (await query.ToListAsync()).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// For a select-all selection, the count is rebuilt from the selection type; otherwise the
        /// base-class count is returned.
        /// </summary>
        public override async Task<int> GetSelectedCount()
        {
            if (await IsSelectAll())
            {
                var type = await GetSelectionType();
                // AlarmDaily maps to UnAcked and any other selection type maps to Acked, and no
                // filter text is passed to UpdateSelectAll.
                var intser = new GetAlarmsInput() { AlarmState = type == DeviceType.AlarmDaily ? AlarmState.UnAcked : AlarmState.Acked };
                return await UpdateSelectAll(intser);
            }
            else
            {
                return await base.GetSelectedCount();
            }
        }
    }
}
