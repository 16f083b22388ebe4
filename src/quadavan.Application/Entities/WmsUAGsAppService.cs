/*
 * Lists, edits and deletes UAG records, and keeps their MELLALIO maps and linked cardholders in
 * step. Reads go through the private GetAllQuery. It applies region scoping and a text filter and
 * feeds both the paged GetAll and the base class's select-all counting and id lists. Bulk work
 * (batch delete, cardholder assign and unassign) follows one pattern. The request stores state in
 * instance fields, calls PrepareSelectedList and registers a handler on the current unit of work's
 * Completed event. That handler starts the work on a new task with its own DbContext. Those passes
 * read CustomMap rows keyed by the user, clear them in batches of ten and then remove or retype
 * what is left. Edits collect changes in _umsAuditInfo and send the audit log once work is done.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Messages;
using Abp.Timing;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using Abp.Domain.Repositories;
using Abp.Localization;
using Microsoft.Extensions.Logging;
using quadavan.Entities.Dtos;
using Microsoft.AspNetCore.Mvc;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_UAGs, AppPermissions.Pages_CardHolders)]
    public partial class WmsUAGsAppService : quadavanMELLALIOAppServiceBase<CardHolderForViewDto>, IWmsUAGsAppService
    {
        private readonly ILogger<WmsUAGsAppService> _logger;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<Department> _departmentRepository;
        private readonly IRepository<UnifiedAccessGroup> _uagRepository;
        /// <summary>
        /// Repository of ControllerAccessGroup rows, the MELLALIO records themselves. The same
        /// instance is also handed to the base constructor.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        /// <summary>
        /// Links a MELLALIO to an owner. The owner is a UAG or a cardholder, chosen by MapType, and
        /// its id is held in PrimaryId.
        /// </summary>
        private readonly IRepository<MELLALIOMap> _mellalioMapRepository;
        private readonly ILocalizationManager _localizationManager;

        /// <summary>
        /// Target UAG for the cardholder background passes and for GetSelectedItemsQuery. It is set
        /// per request and read after the unit of work completes, so it must be assigned before
        /// that handler runs.
        /// </summary>
        private int _uagId;
        /// <summary>
        /// True while assigning and false while unassigning. When everything is selected, it
        /// decides whether GetSelectedItemsQuery draws from the unassigned or the assigned
        /// cardholder query.
        /// </summary>
        private bool _assignSelectedItems;

        /// <summary>
        /// Keeps the repositories this class queries directly. The list service, MELLALIO,
        /// custom-map and site repositories go to the base constructor instead.
        /// </summary>
        public WmsUAGsAppService(IListAppService listAppService, ILogger<WmsUAGsAppService> logger, IServicePermissionManager servicePermissionManager,
            IRepository<UnifiedAccessGroup> uagRepository, IRepository<ControllerAccessGroup> mellalioRepository, IRepository<CardHolder> cardHolderRepository, IRepository<Department> departmentRepository,
            IRepository<Site> siteRepository, IUnitOfWorkManager unitOfWorkManager, IRepository<Device> deviceRepository, IRepository<MELLALIOMap> mellalioMapRepository, IRepository<CustomMap> customMapRepository, ILocalizationManager localizationManager)
            : base(listAppService, mellalioRepository, customMapRepository, siteRepository)
        {
            _logger = logger;
            _servicePermissionManager = servicePermissionManager;
            _deviceRepository = deviceRepository;
            _uagRepository = uagRepository;
            _mellalioRepository = mellalioRepository;
            _mellalioMapRepository = mellalioMapRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _cardHolderRepository = cardHolderRepository;
            _departmentRepository = departmentRepository;
            _localizationManager = localizationManager;
            // Each service instance gets its own AuditHelper, used for controller-name lookups
            // during MELLALIO change logging.
            _auditHelper = new AuditHelper();
        }


        /// <summary>
        /// Returns an unexecuted IQueryable, so callers can still sort, page and count it in the
        /// database. It does not load rows here.
        /// </summary>
        private async Task<IQueryable<UAGForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            // Null for an operator with full access (no region restriction).
            List<int> fitleredRegionIds = await GetRegionIdsFilterAsync();
            // Rows are limited to the user's permitted regions (a UAG without a region is seen by
            // all). A blank filter matches everything; otherwise name, description or region name
            // must contain it.
            var regions = RegionRepository.GetAll();
            // The correlated `let` subquery gives a null RegionName when RegionId is null or no
            // region row matches, and the DTO then carries that null.
            var filteredUAGs = from b in _uagRepository.GetAll()
                               let regionName = regions.Where(r => r.Id == b.RegionId).Select(r => r.Name).FirstOrDefault()
                               where fitleredRegionIds == null || b.RegionId == null || fitleredRegionIds.Contains(b.RegionId.Value)
                               where (string.IsNullOrWhiteSpace(input.Filter)
                                 || b.Name.Contains(input.Filter)
                                 || b.Description.Contains(input.Filter)
                                 || regionName.Contains(input.Filter))
                               select new UAGForViewDto()
                               {
                                   Id = b.Id,
                                   UAG = new UAGEditDto
                                   {
                                       Id = b.Id,
                                       Name = b.Name,
                                       Description = b.Description,
                                       RegionId = b.RegionId

                                   },
                                   RegionName = regionName
                               };
            return filteredUAGs;
        }

        /// <summary>
        /// The handler is attached before PrepareSelectedList. ABP raises Completed only when the
        /// unit of work succeeds, so if this request throws (for example on the in-use check), the
        /// background delete never starts.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // StartNew given an async method returns a Task<Task>. Awaiting it only yields the
                // inner task and does not wait for the delete, so the pass runs detached and must
                // open its own DbContext.
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };
            await PrepareSelectedList(DeviceType.UAG);
        }

        /// <summary>
        /// Stops the selected UAGs from being marked in progress while any cardholder is linked to
        /// one of them. The check runs when the user has no UAGSelected custom map, or has one
        /// whose ItemId equals DeviceType.UAG. For example, with selection {5,7} and a cardholder
        /// whose UAGLinked is true and UAGId is 7, code 8 is thrown and nothing is marked.
        /// </summary>
        protected override async Task SetSelectedItemsInprogress()
        {
            var cmap = await _customMapRepository.FirstOrDefaultAsync(x => (int)x.MapType == (int)CustomMapType.UAGSelected && x.PrimaryId == _userId);
            if (cmap == null || cmap.ItemId == (int)DeviceType.UAG)
            {
                // UAGLinked is compared to true because a null value counts as not linked. One
                // matching cardholder is enough to block the whole selection.
                var cm = await _cardHolderRepository.FirstOrDefaultAsync(x => x.UAGLinked == true && x.UAGId != null && _selectedList.Contains(x.UAGId.Value));
                if (cm != null)
                {
                    throw new Abp.UI.UserFriendlyException(8, L("CannotDeleteInUseRecord"));
                }
            }
            await base.SetSelectedItemsInprogress();
        }

        /// <summary>
        /// Sorting is a Dynamic LINQ string and defaults to "id asc". The count runs on the unpaged
        /// query and the list on the paged one. With 37 matches, SkipCount 20 and MaxResultCount
        /// 10, it returns a total of 37 and rows 21 to 30.
        /// </summary>
        public async Task<PagedResultDto<UAGForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filteredUAGs = await GetAllQuery(input);
            var pagedAndFilteredUAGs = filteredUAGs
               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
               .PageBy(input);

            var totalCount = await filteredUAGs.CountAsync();
            var dbList = await pagedAndFilteredUAGs.ToListAsync();
            return new PagedResultDto<UAGForViewDto>(totalCount, dbList);
        }

        /// <summary>
        /// Deletes every UAG whose id appears in the user's AccessgroupSelected custom-map rows.
        /// Ids with no UAG are skipped but still counted toward the batch. The captured _userId and
        /// _tenantId are passed to the event, because the work runs outside the request.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var mapList = new List<int>();
                // Only ItemIds are loaded, so later removals of these custom-map rows go through
                // ClearInProgessList and raw SQL rather than tracked entities.
                var itemList = await db.CustomMaps.Where(x => (int)x.MapType == (int)CustomMapType.AccessgroupSelected && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                foreach (var id in itemList)
                {
                    var uag = await db.UnifiedAccessGroups.FirstOrDefaultAsync(x => x.Id == id);
                    if (uag != null)
                    {
                        // The UAG's MELLALIO maps are removed along with the UAG, so no map is left
                        // pointing at a deleted group.
                        var cagmapList = await db.MELLALIOMaps.Where(d => (int)d.MapType == (int)MELLALIOMapType.UAG && d.PrimaryId == id).ToListAsync();
                        foreach (var cm in cagmapList)
                        {
                            db.MELLALIOMaps.Remove(cm);
                        }
                        db.UnifiedAccessGroups.Remove(uag);
                        // The event is raised once the removal is tracked. Its SaveChangesAsync
                        // may come up to nine ids later, or at the end.
                        await RaiseDbActionEventAsync(DeviceType.UAG, DbActionType.Deleted, id, uag.Name, _userId, _tenantId);
                    }
                    mapList.Add(id);
                    // Every ten ids, the in-progress rows are cleared and pending removals are
                    // saved. With 23 ids, saves happen after ids 10 and 20, and the last three are
                    // committed by the final SaveChangesAsync.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }
                //remove if any extra
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.AccessgroupSelected}");
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// GetAsync throws when the id does not exist. The assigned MELLALIO list is gathered
        /// separately through the UAG-type maps.
        /// </summary>
        public async Task<UAGForViewDto> GetUAGForView(int id)
        {
            var uag = await _uagRepository.GetAsync(id);

            var output = ObjectMapper.Map<UAGForViewDto>(uag);
            output.AssignedCAGs = await GetAssignedCAGsInfo(id);

            return output;
        }

        [AbpAuthorize(AppPermissions.Pages_UAGs)]
        public async Task<UAGForEditDto> GetUAGForEdit(EntityDto input)
        {
            // Unlike GetUAGForView, a missing id does not throw here. FirstOrDefaultAsync yields
            // null, and that null goes to the mapper.
            var uag = await _uagRepository.FirstOrDefaultAsync(input.Id);
            return ObjectMapper.Map<UAGForEditDto>(uag);

        }

        private async Task<IList<MELLALIOForViewDto>> GetAssignedCAGsInfo(int id)
        {
            // Inner join of maps to their MELLALIO rows, limited to UAG-type maps owned by this
            // UAG. A map whose MELLALIOId matches no row drops out.
            var from1 = _mellalioMapRepository.GetAll().Join(_mellalioRepository.GetAll(), map => map.MELLALIOId, pag => pag.Id, (map, pag) => new { map, pag })
                .Where(x => (int)x.map.MapType == (int)MELLALIOMapType.UAG && x.map.PrimaryId == id);
            var cags = await (from1.Select(x => x.pag)).ToListAsync();
            return await GetCAGsForView(cags);

        }

        /// <summary>
        /// A null or non-positive Id goes to Create, because a null nullable int compared with &gt;
        /// 0 is false. The new id is written back into input, so the caller gets it in both cases.
        /// </summary>
        public async Task<int?> CreateOrEdit(CreateOrEditUAGDto input)
        {
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                input.Id = await Create(input);
            }
            return input.Id;
        }

        /// <summary>
        /// Needs a logged-in user, since AbpSession.UserId.Value throws when there is none. The
        /// audit log is sent from the Completed handler, so it goes out only after the update
        /// commits.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_UAGs_Edit)]
        protected virtual async Task Update(CreateOrEditUAGDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await SendAuditLog();
            };

            var uagId = input.Id.Value;
            var uag = await _uagRepository.GetAsync(uagId);
            // Controller 0 is used because the event describes the UAG itself rather than one
            // controller's copy of it.
            var guid = UidHelper.BuildDeviceUid(DeviceType.UAG, 0, uagId);
            _umsAuditInfo = new UmsAuditInfo() {
              OperatorId = (int)AbpSession.UserId.Value,
              DeviceName = input.Name,
              EventUid = guid,
              DeviceType = DeviceType.UAG,
              DbActionType = DbActionType.Modified,
              ChangeLogs = new List<ChangeLog>(),
            };

            // The change log must be built before ObjectMapper copies input onto uag. After the
            // copy, old and new values would match and no change would be recorded.
            AddUagDetailsChangeLog(input, uag);
            ObjectMapper.Map(input, uag);
        }

        /// <summary>
        /// Each helper gets the new value from input and then the stored value from uag. A null uag
        /// records nothing.
        /// </summary>
        private void AddUagDetailsChangeLog(CreateOrEditUAGDto input, UnifiedAccessGroup uag)
        {
            if (uag != null)
            {
                AuditHelper.AddTextChangeLog("Name", input.Name, uag.Name, _umsAuditInfo);
                AuditHelper.AddTextChangeLog("Description", input.Description, uag.Description, _umsAuditInfo);
                AuditHelper.AddRegionChangeLog(input.RegionId, uag.RegionId, _umsAuditInfo);
            }
        }

        /// <summary>
        /// Deletion is refused while any cardholder has UAGLinked true for this id. Every
        /// non-success path ends in a UserFriendlyException carrying the status code, so a response
        /// is returned only on success. For example, if UAG 12 "Lobby" is linked, the call throws
        /// "Lobby - " followed by the localised in-use text.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_UAGs_Delete)]
        public async Task<ApiResponse> Delete(EntityDto input)
        {
            var user = await _cardHolderRepository
                                .FirstOrDefaultAsync(user => user.UAGId == input.Id && user.UAGLinked == true);
            var result = user is null;
            if (result)
            {
                // The entity is loaded first so its name is still available for the event after
                // deletion. GetAsync throws when the id does not exist, so a missing, unlinked id
                // fails here.
                var deletedName = await _uagRepository.GetAsync(input.Id);
                // The MELLALIO maps go first, so no UAG-type map outlives its group.
                await _mellalioMapRepository.DeleteAsync(x => x.PrimaryId == input.Id && (int)x.MapType == (int)MELLALIOMapType.UAG);
                await _uagRepository.DeleteAsync(input.Id);
                await RaiseDbActionEventAsync(DeviceType.UAG, DbActionType.Deleted, input.Id, deletedName.Name);
            }
            var response = new ApiResponse();
            if (result)
            {
                response.StatusCode = StatusCode.Success;
            }
            else
            {
                // This branch is reached only when a linked cardholder exists. RecordNotExist
                // therefore means a cardholder still points at a UAG id that is no longer found.
                var acg = await _uagRepository.FirstOrDefaultAsync(input.Id);
                if (acg != null)
                {
                    response.StatusCode = StatusCode.RecordInUse;
                    response.Message = $"{acg.Name} - {L("CannotDeleteInUseRecord")}";
                }
                else
                {
                    response.StatusCode = StatusCode.RecordNotExist;
                    response.Message = $"{L("RecordNotExist")} ({input.Id})";
                }
            }
            if (response.StatusCode != StatusCode.Success)
            {
                throw new global::Abp.UI.UserFriendlyException((int)response.StatusCode, response.Message);
            }
            return response;
        }

        private bool AreEqual(int a, int b) => a == b;

        /// <summary>
        /// Omits the controller name. In ProcessAssignedCAGsBackgound the controller name is
        /// already the dictionary key under which this text is collected.
        /// </summary>
        private static string ConvertMellalioToString(ControllerAccessGroup mellalio)
        {
            // The door, alarm and floor groups are all derived from MELLALIOUniqueKey.
            var doorMellalio = TcUtility.GetMELLALIODoorGroup(mellalio.MELLALIOUniqueKey);
            var alarmMellalio = TcUtility.GetMELLALIOAlarmGroup(mellalio.MELLALIOUniqueKey);
            var floorMellalio = TcUtility.GetMELLALIOFloorGroup(mellalio.MELLALIOUniqueKey);
            return $"Name: {mellalio.Name}, Door Group: {doorMellalio}, Alarm Group: {alarmMellalio}, Floor Group: {floorMellalio}";
        }

        /// <summary>
        /// The two lookups use different contexts. The group comes from the request's repository,
        /// and the controller name is read through db.
        /// </summary>
        private async Task<string> ConvertMellalioToString(int mellalioId, quadavanDbContext db)
        {
            var mellalio = await _mellalioRepository.FirstOrDefaultAsync(mellalioId);
            var controllerName = await _auditHelper.GetControllerName(mellalio.ControllerId, db);
            return ConvertMellalioToString(mellalio, controllerName);
        }

        private static string ConvertMellalioToString(ControllerAccessGroup mellalio, string controllerName)
        {
            var doorMellalio = TcUtility.GetMELLALIODoorGroup(mellalio.MELLALIOUniqueKey);
            var alarmMellalio = TcUtility.GetMELLALIOAlarmGroup(mellalio.MELLALIOUniqueKey);
            var floorMellalio = TcUtility.GetMELLALIOFloorGroup(mellalio.MELLALIOUniqueKey);
            return $"Name: {mellalio.Name}, Controller Name: {controllerName}, Door Group: {doorMellalio}, Alarm Group: {alarmMellalio}, Floor Group: {floorMellalio}";
        }

        [HttpPost]
        public async Task InitialiseList( InitListDto initListDto)
        {
            if (initListDto.DeviceType == DeviceType.Accessgroup)
            {
                // The assigned list is initialised and saved first. Then every MELLALIO already mapped
                // to this UAG is marked checked. Only Accessgroup lists are supported; others
                // throw.
                await _listAppService.InitialiseAssignedList(initListDto);
                // Flushes the rows written by InitialiseAssignedList before the mapped MELLALIOs
                // are read and their selection is updated within the same unit of work.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                // Despite its name, this holds every MELLALIO currently mapped to the record, each
                // marked Checked.
                var toBeDeleted = await (from mellalio in _mellalioRepository.GetAll()
                                         join cagmap in _mellalioMapRepository.GetAll() on mellalio.Id equals cagmap.MELLALIOId
                                         where (int)cagmap.MapType == (int)MELLALIOMapType.UAG && cagmap.PrimaryId == initListDto.RecordId
                                         select new ListItem { Id = mellalio.Id, Checked = true }).ToListAsync();
                var data = new ListSelectionDto()
                {
                    ListItems = toBeDeleted
                };
                await _listAppService.UpdateSelection(data);
            }
            else
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// uagId must be non-null, because .Value on a null int? throws InvalidOperationException.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId)
        {
            await UpdateAssignedCAGs(uagId.Value);
        }

        /// <summary>
        /// Brings the MELLALIO maps of UAG _uagId in line with the user's AccessgroupSelected
        /// custom-map rows. It then sends one config request per affected controller and appends
        /// per-controller change logs to the audit record. If the UAG is missing, nothing runs, and
        /// the custom-map rows are left as they were.
        /// </summary>
        private async Task ProcessAssignedCAGsBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var uag = await db.UnifiedAccessGroups.FirstOrDefaultAsync(x => x.Id == _uagId);
                if (uag != null)
                {
                    List<CustomMap> mellalioSelectedList = await db.CustomMaps.Where(x => (int)x.MapType == (int)CustomMapType.AccessgroupSelected && x.PrimaryId == _userId).ToListAsync();

                    // Both dictionaries are keyed by controller name and hold the descriptions of
                    // that controller's removed (old) or added (new) MELLALIOs, joined with ", ".
                    Dictionary<string, string> oldValue = new Dictionary<string, string>();
                    Dictionary<string, string> newValue = new Dictionary<string, string>();

                    var oldMellalioList = await db.ControllerAccessGroups
                        .Join(
                            db.MELLALIOMaps,
                             mellalio => mellalio.Id,
                             cagmap => cagmap.MELLALIOId,
                             (mellalio, cagmap) => new { mellalio, cagmap }
                        )
                        .Where(x => (int)x.cagmap.MapType == (int)MELLALIOMapType.UAG && x.cagmap.PrimaryId == _uagId)
                        .Select(x => x.mellalio).ToListAsync();

                    // If this instance already holds an audit record, the MELLALIO changes are appended
                    // to it instead of starting a new one.
                    if (_umsAuditInfo is null)
                    {
                        var guid = UidHelper.BuildDeviceUid(DeviceType.UAG, 0, _uagId);
                        _umsAuditInfo = new UmsAuditInfo() {
                            OperatorId = _userId,
                            DeviceName = uag.Name,
                            EventUid = guid,
                            DeviceType = DeviceType.UAG,
                            DbActionType = DbActionType.Modified,
                            ChangeLogs = new List<ChangeLog>(),
                        };
                    }

                    // Keyed by controller id, so each controller gets at most one request. A later
                    // entry for the same controller overwrites an earlier one, and since adds run
                    // after removes, an add replaces a remove on that controller.
                    Dictionary<int, SendUagParam> updatedControllersInfo = new();
                    // Diff of current maps against the user's selection. For example, mapped
                    // {1,2,3} and selected {2,4} gives removes {1,3} and adds {4}; MELLALIO 2 is left
                    // untouched.
                    var toBeRemoved = oldMellalioList.ExceptBy(mellalioSelectedList.Select(x => x.ItemId), x => x.Id);
                    if (!toBeRemoved.IsNullOrEmpty())
                    {
                        foreach (var item in toBeRemoved)
                        {
                            _logger.LogInformation("Delele MELLALIO {id} from UAG {cid}", item.Id, _uagId);
                            // Raw SQL deletes the map immediately rather than through tracked
                            // entities.
                            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsMELLALIOMap where PrimaryId = {_uagId} and MELLALIOId = {item.Id} and MapType = {(int)MELLALIOMapType.UAG}");

                            var uid = UidHelper.BuildDeviceUid(DeviceType.UAG, item.ControllerId, _uagId, item.Id);
                            updatedControllersInfo[item.ControllerId] = new SendUagParam()
                            {
                                ConfigCommand = ConfigCommand.Delete,
                                Uid = uid
                            };

                            // Build change logs
                            var oldControllerName = await _auditHelper.GetControllerName(item.ControllerId, db);
                            var controllerMellalio = ConvertMellalioToString(item);
                            // For example, two removed groups on one controller give that
                            // controller's key the text of the first description, then ", ", then
                            // the second.
                            if (oldValue.ContainsKey(oldControllerName))
                            {
                                oldValue[oldControllerName] += ", " + controllerMellalio;
                            }
                            else
                            {
                                oldValue.Add(oldControllerName, controllerMellalio);
                            }
                        }
                        await db.SaveChangesAsync();
                    }

                    List<int> mapList = new List<int>();
                    // Except also drops duplicate ItemIds in the selection, so a MELLALIO selected
                    // twice is mapped once.
                    var toBeAdded = mellalioSelectedList.Select(x => x.ItemId).Except(oldMellalioList.Select(x => x.Id));
                    if (!toBeAdded.IsNullOrEmpty())
                    {
                        foreach (var item in toBeAdded)
                        {
                            _logger.LogInformation("Add MELLALIO {id} into UAG {cid}", item, _uagId);
                            // The new map is only tracked here. It is written at the next ten-item
                            // save or at the final SaveChangesAsync.
                            db.MELLALIOMaps.Add(new MELLALIOMap()
                            {
                                MapType = MELLALIOMapType.UAG,
                                PrimaryId = _uagId,
                                MELLALIOId = item
                            });

                            // SingleOrDefault returns 0 when no MELLALIO has this id, and that 0 then
                            // goes into the uid and the dictionary key.
                            var controllerId = db.ControllerAccessGroups.Where(mellalio => mellalio.Id == item).Select(mellalio => mellalio.ControllerId).SingleOrDefault();
                            var uid = UidHelper.BuildDeviceUid(DeviceType.UAG, controllerId, _uagId, item);
                            updatedControllersInfo[controllerId] = new SendUagParam()
                            {
                                ConfigCommand = ConfigCommand.Add,
                                Uid = uid
                            };

                            // The MELLALIO is loaded again for its description. If none exists, no
                            // new-value text is recorded, although the map was still added.
                            ControllerAccessGroup? mellalio = await db.ControllerAccessGroups.FirstOrDefaultAsync(c => c.Id == item);
                            if (mellalio is not null)
                            {
                                // Build change logs
                                var newControllerName = await _auditHelper.GetControllerName(mellalio.ControllerId, db);
                                var controllerMellalio = ConvertMellalioToString(mellalio);
                                if (newValue.ContainsKey(newControllerName))
                                {
                                    newValue[newControllerName] += ", " + controllerMellalio;
                                }
                                else
                                {
                                    newValue.Add(newControllerName, controllerMellalio);
                                }
                            }

                            mapList.Add(item);
                            // Every ten added ids, their custom-map rows are updated and pending
                            // maps are saved. With 13 additions, the save runs after the tenth,
                            // and the last three rows are covered by the retyping update that
                            // follows the loop.
                            if (mapList.Count == 10)
                            {
                                await UpdateCustomMapList(db, mapList);
                                mapList.Clear();
                                await db.SaveChangesAsync();
                            }
                        }
                    }

                    // Any remaining selected rows for the user are retyped from
                    // AccessgroupSelected to Accessgroup rather than deleted. This runs
                    // immediately as raw SQL.
                    await db.Database.ExecuteSqlInterpolatedAsync($"update UmsCustomMap set MapType = {(int)CustomMapType.Accessgroup} where PrimaryId = {_userId} and MapType = {(int)CustomMapType.AccessgroupSelected}");

                    await db.SaveChangesAsync();

                    // Config requests go out only after the map changes are saved.
                    var keys = updatedControllersInfo.Keys;
                    foreach (var key in keys)
                    {
                        var info = updatedControllersInfo[key];
                        await CardHolderServiceClient.UpdateMellalioConfigRequestAsync(info.Uid, info.ConfigCommand);
                    }

                    // Find out changed logs by comparing old and new list
                    Dictionary<string, Dictionary<string, string>> changedLogs = AuditHelper.CompareValues(oldValue, newValue);
                    foreach (var item in changedLogs)
                    {
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                        {
                            Field = $"[{item.Key}] MELLALIO",
                            Old = item.Value["Old"] ?? "",
                            New = item.Value["New"] ?? "",
                        });
                    }

                    // Sent directly here, because this pass runs after the request's unit of work
                    // has completed.
                    await SendAuditLog();
                }
            }
        }

        public Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input)
        {
            return CommonGetAllCags(input);
        }

        public Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // The second argument is true only when a non-blank text filter was supplied.
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        /// <summary>
        /// Counts with a fresh, empty input, so only region scoping applies. The text filter and
        /// whatever param holds have no effect.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync();
        }

        /// <summary>
        /// Returns at most 5000 ids, the first ones in the requested sort order. If 6200 UAGs
        /// match, only the first 5000 ids come back.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAllWmsCommonsInput;
            var filteredUAGs = await GetAllQuery(input);
            var pagedAndFilteredUAGs = filteredUAGs
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
               .PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            return (await pagedAndFilteredUAGs.ToListAsync()).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// A missing sort is written back into input as "lastname asc", so the caller's object is
        /// changed before ProcessResponseAsync reads it.
        /// </summary>
        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetAssignedList(ListCommonInput input)
        {
            var query = await GetAllCardholdersAssignedQuery(input);
            if (string.IsNullOrEmpty(input.Sorting))
            {
                input.Sorting = "lastname asc";
            }
            return await ProcessResponseAsync(input, query);
        }

        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetUnassignedList(ListCommonInput input)
        {
            var query = await GetAllCardholdersUnassignedQuery(input);
            if (string.IsNullOrEmpty(input.Sorting))
            {
                input.Sorting = "lastname asc";
            }
            return await ProcessResponseAsync(input, query);
        }

        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            // Both delegates are passed so the helper can fetch capped ids and the full assigned
            // query itself.
            return await SelectAllAssignedHelper(input, GetAllAssignedItemsQuery, GetAllCardholdersAssignedQuery);
        }

        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredAssigned = await GetAllCardholdersAssignedQuery(input);
            var pagedAndFilteredUsers = filteredAssigned
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting)
               .PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            return (await pagedAndFilteredUsers.ToListAsync()).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// When the helper reports SelectedAll, the count is recomputed against the whole
        /// unassigned set for input.Id, without the filter. For example, 120 unassigned cardholders
        /// and a helper count of 15 give 105.
        /// </summary>
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedItemsQuery, true);
            if (result.SelectedAll == true)
            {
                var newQuery = await GetAllCardholdersUnassignedQuery(new ListCommonInput { Id = input.Id });
                result.Count = await newQuery.CountAsync() - result.Count;
            }
            return result.Count;
        }

        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredUsers = await GetAllCardholdersUnassignedQuery(input);
            var pagedAndFilteredUsers = filteredUsers
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting)
               .PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 });
            // Capped at 5000 ids, like the assigned variant.
            return (await pagedAndFilteredUsers.ToListAsync()).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Whatever repository is passed in, the selection is always read from the cardholder
        /// repository.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> a)
        {
            return base.GetSelectedItemsQuery(_cardHolderRepository);
        }

        /// <summary>
        /// When everything is selected, ids come from the assigned or unassigned cardholder query
        /// for _uagId with OnlySelected set. Only DeviceType.CardHolder builds a query; any other
        /// type returns null. query.Result blocks until the query task finishes.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType deviceType)
        {
            if (_allSelected == true)
            {
                var input = new ListCommonInput() { Id = _uagId, OnlySelected = true };
                Task<IQueryable<CardHolderForViewDto>> query = null;
                switch (deviceType)
                {
                    case DeviceType.CardHolder:
                        {
                            if (_assignSelectedItems == true)
                            {
                                query = GetAllCardholdersUnassignedQuery(input);
                            }
                            else
                            {
                                query = GetAllCardholdersAssignedQuery(input);
                            }
                            break;
                        }
                }
                return query == null ? null : query.Result.Select(x => x.Id);
            }
            else
            {
                return base.GetSelectedItemsQuery(_cardHolderRepository);
            }
        }

        /// <summary>
        /// The fields are set before PrepareSelectedList, and the background pass reads _uagId
        /// after the unit of work completes. The method returns true whenever PrepareSelectedList
        /// finishes without throwing.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int uagId, DeviceType a)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignCardholdersBackground);
            };

            _uagId = uagId;
            _assignSelectedItems = true;
            await PrepareSelectedList(DeviceType.CardHolder);
            return true;
        }

        /// <summary>
        /// Same flow as AssignSelectedItems, except _assignSelectedItems is false, so the
        /// background pass clears the link.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int uagId, DeviceType a)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignCardholdersBackground);
            };

            _uagId = uagId;
            _assignSelectedItems = false;
            await PrepareSelectedList(DeviceType.CardHolder);
            return true;
        }

        private async Task AssignCardholdersBackground()
        {
            await UpdateCardholdersBackground(true);
        }

        private async Task UnassignCardholdersBackground()
        {
            await UpdateCardholdersBackground(false);
        }

        /// <summary>
        /// For each id in _selectedList, an existing cardholder whose GetCardholderCags result is
        /// non-null has its UAG link set or cleared. The change is saved and the cardholder is then
        /// passed to ProcessAssignedCAGsBackground with the UAG's MELLALIO ids. Every id, found or
        /// not, counts toward the ten-item batches of in-progress rows.
        /// </summary>
        private async Task UpdateCardholdersBackground(bool assignedOrUnassigned)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Only an assign needs the target UAG's MELLALIO ids; an unassign passes an empty list.
                var itemList = assignedOrUnassigned ? (await db.MELLALIOMaps
                                                               .Where(cagmap => cagmap.PrimaryId == _uagId && (int)cagmap.MapType == (int)MELLALIOMapType.UAG)
                                                               .Select(cagmap => cagmap.MELLALIOId).ToListAsync()) : new List<int>();

                var mapList = new List<int>();

                foreach (var cardholderId in _selectedList)
                {
                    var cardholder = await db.CardHolders.FirstOrDefaultAsync(u => u.Id == cardholderId);
                    if (cardholder != null)
                    {
                        var mellalio = await GetCardholderCags(db, cardholder);
                        if (mellalio != null)
                        {
                            // A cardholder not yet linked to a UAG loses its direct
                            // CardHolder-type MELLALIO maps. A cardholder already linked keeps them
                            // untouched.
                            if (cardholder.UAGLinked == null || cardholder.UAGLinked == false)
                            {
                                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsMELLALIOMap where PrimaryId = {cardholderId} and MapType = {(int)MELLALIOMapType.CardHolder}");
                            }

                            //Audit trail
                            ChangeLog changeLog = new ChangeLog()
                            {
                                Field = "UAG",
                                Old = "None",
                                New = "None"
                            };

                            if (cardholder.UAGLinked == true)
                            {
                                var oldUAG = await db.UnifiedAccessGroups.FirstOrDefaultAsync(u => u.Id == cardholder.UAGId);
                                if (oldUAG != null) changeLog.Old = oldUAG.Name;
                            }

                            if (assignedOrUnassigned == true)
                            {
                                var newUAG = await db.UnifiedAccessGroups.FirstOrDefaultAsync(u => u.Id == _uagId);
                                if (newUAG != null) changeLog.New = newUAG.Name;
                            }

                            // Unassigning sets UAGLinked to false rather than null and clears
                            // UAGId.
                            cardholder.UAGLinked = assignedOrUnassigned;
                            cardholder.UAGId = assignedOrUnassigned ? _uagId : null;
                            db.CardHolders.Update(cardholder);

                            // Saved per cardholder, so the link change is stored before the MELLALIO
                            // processing for that cardholder runs.
                            await db.SaveChangesAsync();

                            await ProcessAssignedCAGsBackground(db, _localizationManager, cardholderId, changeLog, mellalio, itemList);
                        }
                    }

                    mapList.Add(cardholderId);
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }
                //remove extras
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.AccessgroupSelected}");
                await db.SaveChangesAsync();
            }
        }
    }
}
