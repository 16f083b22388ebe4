/*
 * Serves ControllerAccessGroup records. It covers paged, region-filtered listing; create, edit and
 * delete with audit logging; a wizard create that finds or builds matching door, floor and alarm
 * groups; and assigning or unassigning cardholders through MELLALIOMap rows and UnifiedAccessGroup
 * records. GetAllQuery supplies the shared filtered query for listing, select-all and bulk delete,
 * while the cardholder list methods build assigned and unassigned queries for one access group
 * whose id they store in _MELLALIOId. Create, Update and Delete fill the shared _umsAuditInfo
 * field. Create and Update send the audit log, and Update also a config update, from a handler on
 * the current unit of work's Completed event. AssignSelectedItems and UnassignSelectedItems only
 * record the access group id, the user id and the selection, then register a Completed handler
 * that runs the background pass on its own database context, so these instance fields must already
 * hold the right values when that handler fires.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.Application.Services.Dto;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.UI;
using Microsoft.Data.SqlClient;
using quadavan.Authorization;
using quadavan.Entities.AlarmGroups.Dtos;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;

using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCommon.Shared.Helpers;
using quadavan.ServiceCore.Api;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Messages;
using Abp.Runtime.Session;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Auditing;
using System.Runtime.CompilerServices;

namespace quadavan.Entities
{
    using static AreaGroupsAppService;
    using static DoorGroupsAppService;
    using static FloorGroupsAppService;
    public partial class WmsCAGsAppService : quadavanMELLALIOAppServiceBase<CardHolderForViewDto>, IWmsCAGsAppService
    {
        /// <summary>
        /// Repository of the ControllerAccessGroup entities this service lists, creates, edits and
        /// deletes; the same repository is also handed to the base class.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        /// <summary>
        /// MELLALIOMap rows link cardholders (primary maps) and access groups (secondary maps) to a
        /// UnifiedAccessGroup; Delete and DeleteSelectedItems use it to refuse deleting a
        /// referenced access group.
        /// </summary>
        private readonly IRepository<MELLALIOMap> _mellalioMapRepository;
        private readonly IDoorGroupsAppService _doorGroupsAppService;
        private readonly IFloorGroupsAppService _floorGroupsAppService;
        private readonly IAlarmGroupsAppService _alarmGroupsAppService;
        private readonly IAreaGroupsAppService _areaGroupsAppService;
        private readonly IWmsCredentialsAppService _credentialsAppService;
        private readonly IRepository<Site> _siteRepository;
        private readonly IRepository<UserNumber> _userNumberRepository;
        private readonly IRepository<WmsCredential> _credentialRepository;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<Department> _departmentRepository;
        private readonly IRepository<UnifiedAccessGroup> _uagRepository;

        /// <summary>
        /// Device UID of the access group last loaded by Update or by the background assign pass;
        /// the Update completion handler only sends a config update when this is non-empty, and the
        /// background pass reuses it for its final update request.
        /// </summary>
        private string _mellalioUid;
        /// <summary>
        /// ADD or REMOVE, set by the two background wrappers immediately before
        /// AssignCardHoldersBackground runs; it decides whether existing maps for the access group
        /// are cleared first and whether new maps are written for each cardholder.
        /// </summary>
        private ListOperationType _Assign;
        /// <summary>
        /// Id of the access group being worked on; written by the assign and unassign entry points
        /// and by each cardholder query method, then read later by the background pass and by
        /// GetSelectedItemsQuery.
        /// </summary>
        private int _MELLALIOId;

        /// <summary>
        /// Three repositories plus the list service go to the base constructor; every other
        /// dependency is kept in a field so that both the request-time methods and the later
        /// background pass can reach it.
        /// </summary>
        public WmsCAGsAppService(
            IRepository<ControllerAccessGroup> mellalioRepository,
            IRepository<Device> deviceRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IDoorGroupsAppService doorGroupsAppService,
            IFloorGroupsAppService floorGroupsAppService,
            IAlarmGroupsAppService alarmGroupsAppService,
            IAreaGroupsAppService areaGroupsAppService,
            IWmsCredentialsAppService credentialsAppService,
            IServicePermissionManager servicePermissionManager,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<Site> siteRepository,
            IRepository<UserNumber> userNumberRepository,
            IRepository<WmsCredential> credentialRepository,
            IRepository<CardHolder> cardHolderRepository,
            IRepository<Department> departmentRepository,
            IRepository<UnifiedAccessGroup> uagRepository,
            IRepository<MELLALIOMap> mellalioMapRepository, 
            IWmsRegionsAppService regionsAppService
        ) : base(listAppService, mellalioRepository, customMapRepository, siteRepository)
        {
            _deviceRepository = deviceRepository;
            _mellalioRepository = mellalioRepository;
            _mellalioMapRepository = mellalioMapRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _doorGroupsAppService = doorGroupsAppService;
            _floorGroupsAppService = floorGroupsAppService;
            _alarmGroupsAppService = alarmGroupsAppService;
            _areaGroupsAppService = areaGroupsAppService;
            _credentialsAppService = credentialsAppService;
            _siteRepository = siteRepository;
            _userNumberRepository = userNumberRepository;
            _credentialRepository = credentialRepository;
            _cardHolderRepository = cardHolderRepository;
            _departmentRepository = departmentRepository;
            _uagRepository = uagRepository;
            _servicePermissionManager = servicePermissionManager;
            _regionsAppService = regionsAppService;
        }

        /// <summary>
        /// Builds, without executing, the filtered query of access groups shared by GetAll, the
        /// select-all helpers and DeleteSelectedItems; callers add sorting, paging or counting on
        /// top.
        /// </summary>
        private async Task<IQueryable<MELLALIOForViewDto>> GetAllQuery(GetControllerCommonsInput input)
        {
            // Region ids the current operator may see; a null list means no region restriction,
            // and rows whose RegionId is null pass in every case.
            var fitleredRegionIds = await GetRegionIdsFilterAsync();

            var userId = (int)AbpSession.UserId;

            // AllSelected from the user's login permission gates the "show everything on an empty
            // filter" rule and the numeric id matches below.
            var allSelected = (await _servicePermissionManager.GetUserLoginPermissionAsync(userId)).AllSelected;

            // Integer ids taken from the filter text; they are compared against controller, site
            // and region ids, but only when AllSelected is true.
            var matchNameIds = input.Filter?.LastIntegerIdSearch();

            // With AllSelected true, a blank filter or the literal text "empty" makes the first
            // condition of the filter true for every row, so the whole region-filtered set is
            // returned.
            var matchEmptyName = string.IsNullOrWhiteSpace(input.Filter)
                || input.Filter == "empty";   // magic text to specifically allow filtering empty name records

            // Number used to match the stored door, alarm and floor group columns; when Filter is
            // null it is -1.
            var numFilter = input.Filter?.LastIntegerNameSearch() ?? -1;

            IQueryable<ControllerAccessGroup> cags;
            // Any single match in the OR chain keeps a row: name, unique key text, site name, a
            // stored group number, or, for AllSelected users, a controller, site or region id. The
            // site name is taken through the controller's site navigation.
            var query = from mellalio in _mellalioRepository.GetAll()
                    let siteName = mellalio.Controller.Site.Name
                    where mellalio.RegionId == null || fitleredRegionIds == null || fitleredRegionIds.Contains((int)mellalio.RegionId)
                    where (allSelected && matchEmptyName)
                        || mellalio.Name.Contains(input.Filter)
                        || mellalio.MELLALIOUniqueKey.ToString().Contains(input.Filter)
                        || (allSelected && matchNameIds.Contains(mellalio.ControllerId))
                        || (allSelected && matchNameIds.Contains(mellalio.Controller.SiteId ?? 0))
                        || (allSelected && mellalio.RegionId != null && matchNameIds.Contains((int)mellalio.RegionId))
                        || siteName.Contains(input.Filter)
                        || mellalio.DoorGroupNo == numFilter || mellalio.AlarmGroupNo == numFilter || mellalio.FloorGroupNo == numFilter

                    select new MELLALIOForViewDto
                    {
                        // The projected group numbers are decoded from MELLALIOUniqueKey by
                        // TcUtility, not copied from the stored DoorGroupNo, AlarmGroupNo and
                        // FloorGroupNo columns that the filter above compares.
                        Id = mellalio.Id,
                        ControllerId = mellalio.ControllerId,
                        Name = mellalio.Name,
                        MELLALIOUniqueKey = mellalio.MELLALIOUniqueKey,
                        DoorGroupNo = TcUtility.GetMELLALIODoorGroup(mellalio.MELLALIOUniqueKey),
                        AlarmGroupNo = TcUtility.GetMELLALIOAlarmGroup(mellalio.MELLALIOUniqueKey),
                        FloorGroupNo = TcUtility.GetMELLALIOFloorGroup(mellalio.MELLALIOUniqueKey),
                        SiteName = siteName
                    };

            // Returned unexecuted, so each caller decides how the database query is finally
            // shaped.
            return query;
        }

        public async Task<PagedResultDto<MELLALIOForViewDto>> GetAll(GetControllerCommonsInput input)
        {
            // Base query reused twice: once with sorting and paging for the rows, once unpaged for
            // the total.
            var filteredCAGs = await GetAllQuery(input);

            // Sorting is a dynamic LINQ string taken from the input and defaults to "id asc";
            // PageBy applies the skip and take counts from the same input.
            List<MELLALIOForViewDto> output = await filteredCAGs.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting).PageBy(input).ToListAsync();

            // Counted on the unpaged query, so the total covers every match and not just the
            // current page.
            var totalCount = await filteredCAGs.CountAsync();

            // AddNameToDto runs per row after paging, so only the rows being returned are
            // enriched, one awaited call each.
            foreach (var dto in output)
            {
                await AddNameToDto(dto);
            }

            return new PagedResultDto<MELLALIOForViewDto>(totalCount, output);
        }

        public async Task<MELLALIOForViewDto> GetMELLALIOForView(int id)
        {
            // The repository's GetAsync throws when the id does not exist, so no null check
            // follows.
            var mellalio = await _mellalioRepository.GetAsync(id);

            return await ConvertMELLALIOForView(mellalio);
        }

        /// <summary>
        /// Guarded by the CAGs page permission and by a region check on the access group's
        /// controller before any data is returned.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CAGs)]
        public async Task<CreateOrEditMELLALIODto> GetMELLALIOForEdit(EntityDto input)
        {
            var mellalio = await _mellalioRepository.FirstOrDefaultAsync(input.Id);
            // The region permission is checked against the owning controller's region, not the
            // access group's own RegionId.
            var controller = await _deviceRepository.GetAsync(mellalio.ControllerId);
            await CheckAllowedRegionPermission(controller.RegionId);

            // The mapped DTO gets its three group numbers overwritten with values decoded from the
            // unique key so the edit form shows them as separate fields.
            var output = ObjectMapper.Map<CreateOrEditMELLALIODto>(mellalio);
            // display door group separated
            output.DoorGroupNo = TcUtility.GetMELLALIODoorGroup(mellalio.MELLALIOUniqueKey);
            output.AlarmGroupNo = TcUtility.GetMELLALIOAlarmGroup(mellalio.MELLALIOUniqueKey);
            output.FloorGroupNo = TcUtility.GetMELLALIOFloorGroup(mellalio.MELLALIOUniqueKey);

            return output;
        }

        public async Task<int> CreateOrEdit(CreateOrEditMELLALIODto input)
        {
            // An Id greater than zero means edit; a null or zero Id means create.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // Create writes the new id back into input.Id, so both branches can return it from the
            // same place; Update keeps the caller's id.
            return input.Id.Value;
        }

        /// <summary>
        /// Requires the create permission; the new record must name a controller and at least one
        /// non-zero group, and a record with the same combined key on the same controller is
        /// rejected.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CAGs_Create)]
        protected virtual async Task Create(CreateOrEditMELLALIODto input)
        {
            // The handler is attached before any checks; it runs only if the unit of work
            // completes, so a thrown exception below sends no audit log, and a successful one
            // sends it after the insert is committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await SendAuditLog();
            };

            // ObjectMapper copies the DTO fields, including ControllerId and RegionId, onto a new
            // entity; the unique key is computed separately below.
            var mellalio = ObjectMapper.Map<ControllerAccessGroup>(input);

            // TenantId is only set for tenant sessions; host sessions leave the mapped value.
            if (AbpSession.TenantId != null)
            {
                mellalio.TenantId = (int)AbpSession.TenantId;
            }

            // include a ControllerId or default to local if not set
            if (input.ControllerId > 0)
            {
                // The controller lookup throws if the id is unknown, and its region is what the
                // permission check and the audit entry use.
                var controller = await _deviceRepository.GetAsync(mellalio.ControllerId);
                await CheckAllowedRegionPermission(controller?.RegionId);

                // The audit entry is filled now but its EventUid can only be set after the insert,
                // once the new Id exists.
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = (int)AbpSession.UserId,
                    DeviceName = input.Name,
                    DeviceType = DeviceType.AccessGroup,
                    DbActionType = DbActionType.Added,
                    SiteId = controller?.SiteId,
                    RegionId = controller?.RegionId,
                    TenantId = mellalio.TenantId,
                    ChangeLogs = new List<ChangeLog>()
                };

                // this one cannot be blank
                mellalio.MELLALIOUniqueKey = TcUtility.GetPanelAccessGroup(
                    input.DoorGroupNo ?? 0,
                    input.AlarmGroupNo ?? 0,
                    input.FloorGroupNo ?? 0
                );

                // A key of zero means no door, alarm or floor group was given, which is rejected
                // further down as IncompleteSettings.
                if (mellalio.MELLALIOUniqueKey > 0)
                {
                    // Duplicate rule: the same combined key may exist once per controller; the
                    // error message carries the existing record's name.
                    var existing = await _mellalioRepository.FirstOrDefaultAsync(x => x.ControllerId == mellalio.ControllerId
                        && x.MELLALIOUniqueKey == mellalio.MELLALIOUniqueKey);

                    if (existing != null)
                    {
                        throw new UserFriendlyException((int)StatusCode.RecordAlreadyExists,
                            L("RecordAlreadyExists"), existing.Name);
                    }
                    else
                    {
                        // The new id is written back into the input DTO so CreateOrEdit and
                        // WizardCreate can return it.
                        input.Id = await _mellalioRepository.InsertAndGetIdAsync(mellalio);
                        // The device UID joins the access group type, controller id and new record
                        // id, and identifies the record in the audit log.
                        _umsAuditInfo.EventUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroup, mellalio.ControllerId, mellalio.Id);
                    }
                }
                else
                {
                    // All three group numbers were missing or zero.
                    throw new UserFriendlyException((int)StatusCode.IncompleteSettings, L("OneAccessGroupIsRequiredForMELLALIO"));
                }
            }
            else
            {
                // A ControllerId of zero or less is rejected before anything is written.
                throw new UserFriendlyException((int)StatusCode.MissingParams, L("MissingRequiredParameter"));
            }
        }

        /// <summary>
        /// Requires the edit permission; the tracked entity is changed in place and saved when the
        /// unit of work completes, and an unknown id leaves everything untouched without an error.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CAGs_Edit)]
        protected virtual async Task Update(CreateOrEditMELLALIODto input)
        {
            // After commit, the cardholder service is asked to update this access group's config
            // (only when Update set _mellalioUid), then the audit log is sent.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!string.IsNullOrEmpty(_mellalioUid))
                {
                    await CardHolderServiceClient.UpdateMellalioConfigRequestAsync(_mellalioUid, ConfigCommand.Update);
                }
                await SendAuditLog();
            };

            // FirstOrDefaultAsync returns null for an unknown id, which skips the whole update
            // below.
            var mellalio = await _mellalioRepository.FirstOrDefaultAsync((int)input.Id);

            if (mellalio != null)
            {
                var controller = await _deviceRepository.GetAsync(mellalio.ControllerId);
                await CheckAllowedRegionPermission(controller?.RegionId);

                // Stored in the field so the completion handler above can send the config update
                // for this record.
                _mellalioUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroup, mellalio.ControllerId, mellalio.Id);
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = (int)AbpSession.UserId,
                    DeviceName = input.Name,
                    EventUid = _mellalioUid,
                    DeviceType = DeviceType.AccessGroup,
                    DbActionType = DbActionType.Modified,
                    SiteId = controller?.SiteId,
                    RegionId = controller?.RegionId,
                    ChangeLogs = new List<ChangeLog>()
                };

                // Change logs compare the input against the entity before ObjectMapper.Map
                // overwrites it; running them after the map would find no differences.
                AddMellalioDetailsChangeLogs(input, mellalio);
                DoConfigDataChangeLogs(input, mellalio);

                // Copies the edited DTO onto the tracked entity, including name and region; the
                // unique key is recomputed next from the group numbers.
                ObjectMapper.Map(input, mellalio);

                // this one cannot be blank
                var panelAccessGroup = TcUtility.GetPanelAccessGroup(
                    input.DoorGroupNo ?? 0,
                    input.AlarmGroupNo ?? 0,
                    input.FloorGroupNo ?? 0
                );

                // only update when new groups are changed
                if (panelAccessGroup != mellalio.MELLALIOUniqueKey)
                {
                    // The key is rewritten only when the door, alarm or floor combination changed.
                    mellalio.MELLALIOUniqueKey = panelAccessGroup;
                }
            }
        }

        /// <summary>
        /// Records name and region differences between the input and the stored entity into the
        /// current audit entry; it relies on _umsAuditInfo having been created first.
        /// </summary>
        private void AddMellalioDetailsChangeLogs(CreateOrEditMELLALIODto input, ControllerAccessGroup mellalio)
        {
            if (mellalio != null)
            {
                AuditHelper.AddTextChangeLog(nameof(mellalio.Name), input.Name, mellalio.Name, _umsAuditInfo);

                AuditHelper.AddRegionChangeLog(input.RegionId, mellalio.RegionId, _umsAuditInfo);
            }
        }

        /// <summary>
        /// Adds per-group change logs only when the combined key differs. Example: stored key
        /// decodes to door 2, alarm 0, floor 1 and input is door 3, alarm 0, floor 1; the keys
        /// differ and only a DoorGroup entry with Old 2 and New 3 is added.
        /// </summary>
        private void DoConfigDataChangeLogs(CreateOrEditMELLALIODto input, ControllerAccessGroup mellalio)
        {
            // Missing group numbers count as zero, the same rule Create and Update use when
            // building the key.
            int doorGroupNo = input.DoorGroupNo ?? 0;
            int alarmGroupNo = input.AlarmGroupNo ?? 0;
            int floorGroupNo = input.FloorGroupNo ?? 0;

            long mellalioUid = TcUtility.GetPanelAccessGroup(doorGroupNo, alarmGroupNo, floorGroupNo);
            int existingDg = TcUtility.GetMELLALIODoorGroup(mellalio.MELLALIOUniqueKey);
            int existingAg = TcUtility.GetMELLALIOAlarmGroup(mellalio.MELLALIOUniqueKey);
            int existingFg = TcUtility.GetMELLALIOFloorGroup(mellalio.MELLALIOUniqueKey);

            // only add for changes
            if (mellalioUid != mellalio.MELLALIOUniqueKey)
            {
                // Each component is compared separately so that only the groups that actually
                // changed appear in the log.
                if (alarmGroupNo != existingAg)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "AlarmGroup", Old = existingAg.ToString(), New = alarmGroupNo.ToString() });
                }
                if (doorGroupNo != existingDg)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "DoorGroup", Old = existingDg.ToString(), New = doorGroupNo.ToString() });
                }
                if (floorGroupNo != existingFg)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "FloorGroup", Old = existingFg.ToString(), New = floorGroupNo.ToString() });
                }
            }
        }

        /// <summary>
        /// Requires the delete permission; refuses when any MELLALIOMap still references the access
        /// group, and every non-OK outcome is turned into a UserFriendlyException at the end.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CAGs_Delete)]
        public async Task<ApiResponse> Delete(EntityDto input)
        {
            var response = new ApiResponse();

            // May be null; the three branches below distinguish deleted, still referenced and not
            // found.
            var mellalio = await _mellalioRepository.FirstOrDefaultAsync(input.Id);

            // requires some validation before can delete
            var existingMap = await _mellalioMapRepository.FirstOrDefaultAsync(x => x.MELLALIOId == input.Id);
            // Deletion is only allowed when the record exists and no map row points at it.
            if (mellalio != null && existingMap == null)
            {
                // The record is removed before the audit details are built, so the name and
                // controller id come from the already loaded entity.
                await _mellalioRepository.DeleteAsync(input.Id);

                // clear card holder and device MELLALIO maps
                await _mellalioMapRepository.DeleteAsync(x => x.MELLALIOId == input.Id);

                // Controller lookup supplies the site and region for the audit entry.
                var controller = await _deviceRepository.GetAsync(mellalio.ControllerId);
                _umsAuditInfo = new UmsAuditInfo
                {
                    OperatorId = (int)AbpSession.UserId,
                    DeviceName = mellalio.Name,
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroup, mellalio.ControllerId, mellalio.Id),
                    DeviceType = DeviceType.AccessGroup,
                    DbActionType = DbActionType.Deleted,
                    SiteId = controller?.SiteId,
                    RegionId = controller?.RegionId,
                    ChangeLogs = new List<ChangeLog>()
                };

                // Unlike Create and Update, the audit log here is sent immediately rather than
                // from a unit-of-work completion handler.
                response.StatusCode = StatusCode.OK;

                await SendAuditLog();
            }
            else if (mellalio != null)
            {
                // The record exists but is still linked through a map row.
                response.StatusCode = StatusCode.RecordIsReferencedError;
                response.Message = $"{mellalio.Name} - {L("CannotDeleteInUseRecord")}";
            }
            else
            {
                // The unknown id is echoed in the message.
                response.StatusCode = StatusCode.RecordNotExists;
                response.Message = $"{L("RecordNotExist")} ({input.Id})";
            }

            // Only an OK response is returned; callers such as DeleteSelectedItems therefore only
            // ever see an OK response or an exception.
            if (response.StatusCode != StatusCode.OK)
            {
                throw new UserFriendlyException((int)response.StatusCode, response.Message);
            }
            else
            {
                return response;
            }
        }

        // same as Create but without User input
        public async Task<int> WizardCreate(WizardCreateMELLALIODto input)
        {
            // Builds a ControllerAccessGroup from wizard input: each group number above zero is
            // reused, otherwise a matching group is found or created from the door, floor or area
            // lists (zero when the list is empty), a region is chosen, and the normal Create path
            // does the insert and the checks.
            var mellalio = new ControllerAccessGroup();

            // Tenant is copied from the session here, and Create copies it again onto the record
            // it inserts.
            if (AbpSession.TenantId != null)
            {
                mellalio.TenantId = (int)AbpSession.TenantId;
            }

            // include a ControllerId or default to local if not set
            if (input.ControllerId > 0)
            {
                mellalio.Name = input.Name;
                mellalio.ControllerId = input.ControllerId;

                int doorGroup;
                int floorGroup;
                int alarmGroup;

                // A positive group number from the input wins over the door list; otherwise the
                // list is matched or turned into a new group named after the access group with a
                // "_DG" suffix.
                if (input.DoorGroupNo > 0)
                {
                    // reference old door group
                    doorGroup = (int)input.DoorGroupNo;
                }
                else
                {
                    //intuitively create a new door group to assign if not existing matched
                    doorGroup = await CheckAndCreateDoorGroup(input.Doors, mellalio.ControllerId, input.TimezoneNo, $"{input.Name}_DG");
                }

                // Same rule for floors, with a "_FG" suffix for a new floor group.
                if (input.FloorGroupNo > 0)
                {
                    // reference old floor group
                    floorGroup = (int)input.FloorGroupNo;
                }
                else
                {
                    //intuitively create a new floor group to assign if not existing matched
                    floorGroup = await CheckAndCreateFloorGroup(input.Floors, mellalio.ControllerId,
                                                input.TimezoneNo, $"{input.Name}_FG");
                }

                // Same rule for alarm groups built from area numbers, with an "_AG" suffix.
                if (input.AlarmGroupNo > 0)
                {
                    // reference old alarm group
                    alarmGroup = (int)input.AlarmGroupNo;
                }
                else
                {
                    //intuitively create a new alarm group to assign if not existing matched
                    alarmGroup = await CheckAndCreateAlarmGroup(input.Areas, mellalio.ControllerId,
                                                input.TimezoneNo, $"{input.Name}_AG");
                }

                // The user id is kept in the field as well as passed on, so later list and
                // background code can use it.
                _userId = (int)GetCurrentUser().Id;
                var operatorRegionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(
                    userId: _userId);
                var controller = await _deviceRepository.GetAsync(mellalio.ControllerId);

                // The chosen region is the smallest region common to the operator's regions and
                // the region ids returned for the controller's region.
                var allowedFullRegionIds = await _regionsAppService.GetRegionIds(controller.RegionId);
                var mellalioRegionId = SmallestCommonRegionId.FindSmallestCommonRegionId(
                                operatorRegionIds,
                                allowedFullRegionIds);

                // A fresh DTO is passed to Create, so Create's checks apply: at least one group
                // must be non-zero and the combination must be unique on the controller.
                var mellalioCreateDto = new CreateOrEditMELLALIODto
                {
                    ControllerId = mellalio.ControllerId,
                    Name = mellalio.Name,
                    AlarmGroupNo = alarmGroup,
                    DoorGroupNo = doorGroup,
                    FloorGroupNo = floorGroup,
                    RegionId = mellalioRegionId
                };

                // call create method
                await Create(mellalioCreateDto);

                // Create wrote the inserted id into this DTO.
                return mellalioCreateDto.Id.Value;
            }
            else
            {
                throw new UserFriendlyException((int)StatusCode.MissingParams, L("MissingRequiredParameter"));
            }
        }

        /// <summary>
        /// Returns an alarm group number for the given areas: zero for an empty list, an existing
        /// group with identical settings if one matches, otherwise a newly created group using a
        /// number reserved first.
        /// </summary>
        private async Task<int> CheckAndCreateAlarmGroup(IList<int> areas, int controllerId, int timezoneNo, string name)
        {
            if (areas.Count == 0)
            {
                return 0;
            }

            // The next free number is fetched before matching, so a value of zero or less is only
            // reported as an error when no existing group matches.
            int alarmGroupNo = await _alarmGroupsAppService.GetNextAvailableNumber(controllerId);
            // Default menus and options apply unless more than one area is given, in which case
            // the options are replaced below.
            var agRecord = new CreateOrEditAlarmGroupDto
            {
                Address = alarmGroupNo,
                ControllerId = controllerId,
                Menus = AlarmGroupsAppService.DefaultMenus,
                Options = AlarmGroupsAppService.DefaultOptions,
                AlternateAlarmGroupNo = 0,
                TimezoneNo = timezoneNo,
                Name = name
            };

            List<AssignedArea> listAreas = new List<AssignedArea>();

            // Several areas are bundled into an area group (matched or created by the area group
            // service), each area with arm, disarm and reset allowed and timed off, and the alarm
            // group then points at that area group.
            if (areas.Count > 1)
            {
                agRecord.Options = AlarmGroupsAppService.DefaultOptionsForAreaGoup;
                foreach (var area in areas)
                {
                    listAreas.Add(new AssignedArea
                    {
                        Area = area,
                        Arm = true,
                        Disarm = true,
                        Reset = true,
                        Timed = false
                    });
                }

                var areaGroupData = new GetMatchedAreaGroupInput
                {
                    ControllerId = controllerId,
                    AssignedAreas = listAreas
                };

                // The returned area group number becomes the assigned area and AreaGroupUsed marks
                // the indirection.
                agRecord.AssignedAreaNo = await _areaGroupsAppService.CheckAndCreateAreaGroup(areaGroupData);
                agRecord.AreaGroupUsed = true;
            }
            else if (areas.Count > 0)
            {
                // A single area is assigned directly. Example: areas [5] gives AssignedAreaNo 5
                // with arm, disarm and reset true and timed false, and the same single entry is
                // used for matching.
                agRecord.AssignedAreaNo = areas[0];
                agRecord.Arm = true;
                agRecord.Disarm = true;
                agRecord.Reset = true;
                agRecord.Timed = false;

                listAreas.Add (new AssignedArea()
                    { 
                        Area = areas[0],
                        Arm = agRecord.Arm,
                        Disarm = agRecord.Disarm,
                        Reset = agRecord.Reset, 
                        Timed = agRecord.Timed, 
                    });
            }

            // The match search uses the exact settings a new group would get, so a reused group
            // behaves the same as one created here.
            var findAlarmGroupData = new GetMatchedAlarmGroupInput
            {
                AlternateAlarmGroupNo = agRecord.AlternateAlarmGroupNo, 
                AssignedAreas = listAreas,
                ControllerId = agRecord.ControllerId,
                Menus = agRecord.Menus,
                Options = agRecord.Options,
                TimezoneNo = agRecord.TimezoneNo
            };
            var matchedAlarmGroups = await _alarmGroupsAppService.FindMatchedAlarmGroups(findAlarmGroupData);

            // The first match is used when several groups qualify.
            if (matchedAlarmGroups.Count > 0)
            {
                // use existing
                return matchedAlarmGroups[0].Address.Value;
            }
            else
            {
                if (alarmGroupNo > 0)
                {
                    //create new
                    await _alarmGroupsAppService.CreateOrEdit(agRecord);
                    // The reserved number is returned after creation, since it is the Address
                    // given to the new group.
                    return alarmGroupNo;
                }
                else
                {
                    // No matching group and no free number left on this controller.
                    throw new UserFriendlyException((int)StatusCode.ResourceExceedMaximum,
                        L("UnableToAllocateAlarmGroup"));
                }
            }
        }

        /// <summary>
        /// Returns a floor group number for the floors: zero for an empty list, the first existing
        /// group whose floors and timezone match, otherwise a new group created with the next free
        /// number.
        /// </summary>
        private async Task<int> CheckAndCreateFloorGroup(IList<int> floors, int controllerId, int timezoneNo, string name)
        {
            if (floors.Count == 0)
            {
                return 0;
            }

            // DeltaTimeMinute 0 is passed with the floor list to the matching service.
            var findFloorData = new GetMatchedFloorGroupInput
            {
                ControllerId = controllerId,
                DeltaTimeMinute = 0
            };

            // Every floor gets the same timezone, taken from the wizard input.
            List<AssignedItemTimzone> listFloors = new List<AssignedItemTimzone>();
            foreach (var floor in floors)
            { 
                listFloors.Add(new AssignedItemTimzone
                {
                    ItemNo = floor,
                    Timezone = timezoneNo
                });
            }

            findFloorData.AssignedFloors = listFloors;

            var matchedFloorGroups = await _floorGroupsAppService.FindMatchedFloorGroups(findFloorData);

            // The matching service may return null or an empty list; either leads to creation.
            if (matchedFloorGroups != null && matchedFloorGroups.Count > 0)
            {
                // return first match
                return matchedFloorGroups.First().Address.Value;
            }
            else
            {
                // Unlike the alarm group path, the next free number is only requested when no
                // match exists.
                int floorGroupNo = await _floorGroupsAppService.GetNextAvailableNumber(controllerId);
                if (floorGroupNo > 0)
                {
                    var floorGroup = new CreateOrEditFloorGroupDto
                    {
                        Address = floorGroupNo,
                        ControllerId = controllerId,
                        Name = name,
                        AssignedFloors = listFloors
                    };

                    await _floorGroupsAppService.CreateOrEdit(floorGroup);

                    // The new group's number is the Address it was created with.
                    return floorGroupNo;
                }
                else
                {
                    // No matching group and no free number left on this controller.
                    throw new UserFriendlyException((int)StatusCode.ResourceExceedMaximum,
                        L("UnableToAllocateFloorGroup"));
                }
            }
        }

        /// <summary>
        /// Door counterpart of the floor method: empty list gives zero, the first matching group is
        /// reused, otherwise a new group is created with the next free number, and no free number
        /// raises ResourceExceedMaximum.
        /// </summary>
        private async Task<int> CheckAndCreateDoorGroup(IList<int> doors, int controllerId, int timezoneNo, string name)
        {
            if (doors.Count == 0)
            {
                return 0;
            }

            var findDoorData = new GetMatchedDoorGroupInput
            {
                ControllerId = controllerId,
                DeltaTimeMinute = 0
            };

            // Every door gets the same timezone, taken from the wizard input.
            List<AssignedItemTimzone> listDoors = new List<AssignedItemTimzone>();
            foreach (var door in doors)
            {
                listDoors.Add(new AssignedItemTimzone
                {
                    ItemNo = door,
                    Timezone = timezoneNo
                });
            }

            findDoorData.AssignedDoors = listDoors;

            var matchedDoorGroups = await _doorGroupsAppService.FindMatchedDoorGroups(findDoorData);

            if (matchedDoorGroups != null && matchedDoorGroups.Count > 0)
            {
                // return first match
                return matchedDoorGroups.First().Address.Value;
            }
            else
            {
                int doorGroupNo = await _doorGroupsAppService.GetNextAvailableNumber(controllerId);
                if (doorGroupNo > 0)
                {
                    //create and return
                    var doorGroup = new CreateOrEditDoorGroupDto
                    {
                        Address = doorGroupNo,
                        ControllerId = controllerId,
                        Name = name,
                        AssignedDoors = listDoors
                    };

                    await _doorGroupsAppService.CreateOrEdit(doorGroup);

                    return doorGroupNo;
                }
                else
                {
                    throw new UserFriendlyException((int)StatusCode.ResourceExceedMaximum,
                        L("UnableToAllocateDoorGroup"));
                }
            }
        }

        /// <summary>
        /// Deletes the access groups in the current user's selection list. The list must be flagged
        /// for access groups, and no map row may reference any of them before the first delete
        /// runs; the selection is cleared afterwards.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            List<int> selectedList;
            
            var userId = (int)GetCurrentUser().Id;
            var tenantId = AbpSession.TenantId;

            // check list type matches
            var customMap = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == CustomMapType.DeviceSelectList
                && x.PrimaryId == userId);
            // The user's DeviceSelectList custom map must exist and carry the access group type; a
            // selection made for another device type is rejected.
            if (customMap == null || customMap.ItemId != (int)DeviceType.AccessGroup)
            {
                throw new UserFriendlyException((int)StatusCode.ParamConflict, L("InvalidParameter"));
            }

            var tcSelectedList = await _listAppService.GetSelectedList();
            // A selected list containing 0 stands for select-all, which is expanded to the ids of
            // every access group returned by GetAllQuery with an empty filter.
            if (tcSelectedList.Contains(0))
            {
                // get all CAGs
                var controllers = await GetAllQuery(new GetControllerCommonsInput());

                selectedList = new List<int>();
                var allValues = (await controllers.ToListAsync());
                foreach (var readerDto in allValues)
                {
                    selectedList.Add(readerDto.Id);
                }
            }
            else
            {
                // Otherwise the stored selection is read again and used as is.
                selectedList = await _listAppService.GetSelectedList();
            }

            // VERIFY VALID FOR DELETION
            var existingReference  = await _mellalioMapRepository.FirstOrDefaultAsync(x => selectedList.Contains(x.MELLALIOId));

            if (existingReference != null)
            {
                throw new UserFriendlyException((int)StatusCode.RecordIsReferencedError, L("CannotDeleteInUseRecord"));
            }

            // call delete method for each record
            foreach (var mellalioId in selectedList)
            {
                // Each record goes through Delete, which checks permission, writes the audit log
                // and throws on a non-OK result.
                var response = await Delete(new EntityDto(mellalioId));

                // check errors
                if (response != null && response.StatusCode != StatusCode.OK)
                {
                    throw new UserFriendlyException((int)response.StatusCode, response.Message);
                }
            }

            // clear selected list after operation completes
            await _listAppService.ClearSelection(DeviceType.AccessGroup);
        }

        public Task<int> SelectAll(GetControllerCommonsInput input)
        {
            // The second argument is true when a text filter or a controller id narrows the list.
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter) || input.ControllerId > 0); 
        }

        // helper function to get all matching IDs for a filter
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            // Returns up to 5000 matching ids, sorted by name unless a sort is given; param is
            // cast with "as", so any other input type gives a null input.
            var input = param as GetControllerCommonsInput;  

            var entities = await GetAllQuery(input);

            var sortedQuery = entities.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

            // Paging from offset 0 with a maximum of 5000 caps how many ids a select-all can
            // collect.
            return (await sortedQuery.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // The count ignores param and counts the unfiltered query under the current region and
            // permission rules.
            return await (await GetAllQuery(new GetControllerCommonsInput())).CountAsync();
        }

        /********************** DATA GRID CODE ***********************/

        private async Task AssignCardHoldersBackground()
        {
            // Runs from the unit-of-work completion handler and opens its own database context,
            // disposed when this method ends, for every read and write of the pass.
            using var db = quadavanServiceDbContext.CreateDbContext();

            // Region filter for the lookup below: the access group must be visible to the operator
            // or have no region.
            var filteredRegionIds = await GetRegionIdsFilterAsync();
            
            await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);

            // validate & get MELLALIO data
            var mellalio = await db.ControllerAccessGroups.Where(e => e.RegionId == null
                         || filteredRegionIds == null || filteredRegionIds.Contains((int)e.RegionId))
                    .FirstOrDefaultAsync(e => e.Id == _MELLALIOId);

            // The access group may have been deleted or moved out of the operator's regions before
            // the pass started.
            if (mellalio == null) 
            {
                throw new UserFriendlyException((int)StatusCode.RecordNotExists,
                        L("RecordNotExists"));
            }
            // Stored so the final config update at the end of the pass targets this access group.
            _mellalioUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroup, mellalio.ControllerId, mellalio.Id);

            CustomMap customMap;

            // get and validate list settings - required for creating data grid list
            customMap = await db.CustomMaps.FirstOrDefaultAsync(
                x => x.MapType == CustomMapType.DeviceSelectList && x.PrimaryId == _userId);
            // The user's selection must be a cardholder list; any other device type aborts the
            // pass.
            if (customMap == null || customMap.ItemId != (int)DeviceType.cHolder)
            {
                throw new UserFriendlyException((int)StatusCode.ParamConflict, L("InvalidParameter"));
            }

            await ProcessAssignCardHoldersBackground(db);

        }

        /// <summary>
        /// Appends a deactivate message for the cardholder when exactly one route remains from it
        /// to the given access group: primary map to a UnifiedAccessGroup, then a secondary map of
        /// that UnifiedAccessGroup pointing at the access group.
        /// </summary>
        private async Task SendDeleteMELLALIOMapMessages(
            quadavanDbContext db,            
            int mellalioId, int cardholderId,
            List<SendConfigMsg> sendMessages)
        {
            // look for additional cags and deactivate where necessary
            var remainCags = 
                from cardHolder in db.CardHolders
                where cardHolder.Id == cardholderId
                from primaryMap in db.MELLALIOMaps
                    .Where(x => x.MapType == ConnectionMapType.Primary)
                    .Where(x => x.PrimaryId == cardHolder.Id)
                from uag in db.UnifiedAccessGroups
                    .Where(x => x.Id == primaryMap.UAGId)
                from secondaryMap in db.MELLALIOMaps
                    .Where(x => x.MapType == ConnectionMapType.Secondary)
                    .Where(x => x.UAGId == primaryMap.UAGId)
                from mellalio in db.ControllerAccessGroups
                    .Where(x => x.Id == secondaryMap.MELLALIOId)
                where mellalio.Id == mellalioId
                select new { primaryMap.PrimaryId, primaryMap.UAGId, secondaryMap.MELLALIOId };

            // Rows are counted per cardholder; the query is already limited to one cardholder, so
            // at most one group comes back.
            var counts = await remainCags.GroupBy(item => item.PrimaryId).Select(g => new { PrimaryId = g.Key, Count = g.Count() }).ToListAsync();

            for (int i = 0; i < counts.Count; i++)
            {
                // A count of one means this route is the cardholder's last link to the access
                // group, so access is switched off.
                if (counts[i].Count == 1)
                {
                    // deactivate if last MELLALIO
                    var chAccessActiveMsg = new SendConfigMsg
                    {
                        ItemUid = UidHelper.BuildDeviceUid(DeviceType.cHolder, 0, counts[i].PrimaryId), // 0 for controller is ALL
                        DataObject = new ConfigActivateMessage
                        {
                            Activate = false
                        }
                    };

                    // Messages are only queued here; the caller sends them after all map changes
                    // are saved.
                    sendMessages.Add(chAccessActiveMsg);
                }
            }
        }

        /// <summary>
        /// Rewrites map rows for each selected cardholder according to _Assign, cleans up zone
        /// credential maps, then clears the selection and sends the queued activate or deactivate
        /// messages plus a config update for the access group.
        /// </summary>
        private async Task ProcessAssignCardHoldersBackground(quadavanDbContext db)
        {
            // clear existing map for MELLALIO when assigning; an unassign removes only the selected card holders below
            if (_Assign == ListOperationType.ADD)
            {
                // For ADD, every existing map for this access group is removed first through the
                // raw SQL constant, so the new selection replaces the old assignment.
                await db.Database.ExecuteSqlRawAsync($"{Sql.MELLALIOMapsDeleteByDevice}",
                    parameters: new[] { new SqlParameter("@mellalioId", _MELLALIOId) });
            }

            // build delete queries to send config updates before the mappings are changed
            var sendMessages = new List<SendConfigMsg>();

            // prepare list used for update
            await PrepareSelectedList(DeviceType.cHolder);

            // get selected list of IDs
            var selectedIds = await GetSelectedItemsQuery(_cardHolderRepository).ToListAsync();

            // Selected cardholder ids come through GetSelectedItemsQuery, which is overridden
            // below to read the cardholder selection.
            if (selectedIds != null)
            {
                // The access group's name and region are used when a new UnifiedAccessGroup has to
                // be created.
                var mellalio = await db.ControllerAccessGroups.FirstOrDefaultAsync(e => e.Id == _MELLALIOId);
                var controller = await _deviceRepository.GetAsync(db.ControllerAccessGroups.Where(e => e.Id == _MELLALIOId).First().ControllerId);
                foreach (var cardHolderId in selectedIds)
                {
                    // check first if this MELLALIO map is valid to use (has a related Access Group via UAG)
                    var primaryParms = new List<SqlParameter>
                        {
                            new ("@primaryMap1", (int)ConnectionMapType.Primary),
                            new ("@mellalioId", _MELLALIOId),
                            new ("@cardHolderId", cardHolderId),
                        };

                    // Existing primary maps linking this cardholder with this access group are
                    // loaded and each is then deleted by id.
                    var primaryMaps = await db.MELLALIOMaps.FromSqlRaw($"{Sql.PrimaryMellalioMapsByMELLALIOIdCardId}",
                        parameters: primaryParms.ToArray()).ToListAsync();

                    foreach (var maps in primaryMaps)
                    {
                        db.Database.ExecuteSqlRaw($"{Sql.MELLALIOMapsDelete2}",
                            parameters: new[] { new SqlParameter("@id", maps.Id) });
                    }

                    // The same query runs again after those deletes, and the branch below is
                    // chosen by the count of rows it now returns.
                    var primaryMap = await db.MELLALIOMaps.FromSqlRaw($"{Sql.PrimaryMellalioMapsByMELLALIOIdCardId}",
                        parameters: primaryParms.ToArray()).ToListAsync();

                    // No primary map on ADD: find a UnifiedAccessGroup already mapped to the
                    // cardholder or create one, then add a secondary map linking it to this access
                    // group.
                    if (primaryMap.Count == 0 && _Assign == ListOperationType.ADD)
                    {
                        // check for matching ungrouped UAG
                        var uagParms = new List<SqlParameter>
                        {
                            new ("@lift", 0),
                            new ("@cardHolderId", cardHolderId),
                        };

                        var uags = await db.UnifiedAccessGroups.FromSqlRaw($"{Sql.PrimaryUagMapsByCardId}",
                            parameters: uagParms.ToArray()).ToListAsync(); 

                        // A new UnifiedAccessGroup takes the access group's name with a "_1"
                        // suffix and its region, and gets a primary map to the cardholder.
                        if (uags.Count == 0)
                        {
                            // create new UAG 
                            var uag = new UnifiedAccessGroup
                            {
                                TenantId = AbpSession.TenantId,
                                Name = $"{mellalio.Name}_1",
                                RegionId = mellalio.RegionId,
                            };

                            // Inserted through the repository rather than the local context
                            // because the primary map below needs its generated Id.
                            uag.Id = await _uagRepository.InsertAndGetIdAsync(uag);

                            // add primary map
                            var uagPrimaryMap = new MELLALIOMap
                            {
                                TenantId = AbpSession.TenantId,
                                PrimaryId = cardHolderId,
                                MapType = ConnectionMapType.Primary,
                                UAGId = uag.Id
                            };
                            await db.MELLALIOMaps.AddAsync(uagPrimaryMap);
                            await db.SaveChangesAsync();
                        }

                        // get new or existing UAG
                        var uagParm = new List<SqlParameter>
                        {
                            new ("@cardHolderId", cardHolderId),
                        };
                        // Re-read so both the existing and the just-created UnifiedAccessGroup are
                        // found the same way.
                        var singleUag = await db.UnifiedAccessGroups.FromSqlRaw($"{Sql.PrimaryUagMapsByCardId}",
                            parameters: uagParm.ToArray()).ToListAsync();

                        // add secondary map
                        if (singleUag.Count > 0)
                        {
                            var mellalioSecondaryMap = new MELLALIOMap
                            {
                                TenantId = AbpSession.TenantId,
                                MELLALIOId = _MELLALIOId,
                                MapType = ConnectionMapType.Secondary,
                                UAGId = singleUag.First().Id
                            };
                            await db.MELLALIOMaps.AddAsync(mellalioSecondaryMap);
                        }

                        await db.SaveChangesAsync();
                    }
                    else if (primaryMap.Count == 1 && _Assign == ListOperationType.ADD)
                    {
                        // get related accesss group for UAG
                        var secondaryParms = new List<SqlParameter>
                            {
                                new ("@secondaryMap", (int)ConnectionMapType.Secondary),
                                new ("@primaryId", primaryMap.First().UAGId)
                            };

                        var secondaryMaps = await db.MELLALIOMaps.FromSqlRaw($"{Sql.SecondaryMellalioMapsWitUagPrimaryMap}",
                            parameters: secondaryParms.ToArray()).ToListAsync();

                        // Starting at index 1 keeps the first secondary map of the
                        // UnifiedAccessGroup and deletes the rest, before the map for this access
                        // group is added.
                        for (int r = 1; r < secondaryMaps.Count; r++)
                        {
                            await db.Database.ExecuteSqlRawAsync($"{Sql.MELLALIOMapsDelete1}",
                                parameters: new[] { new SqlParameter("@id", secondaryMaps[r].Id) });
                        }

                        // add secondary map
                        var mellalioSecondaryMap = new MELLALIOMap
                            {
                                TenantId = AbpSession.TenantId,
                                MELLALIOId = _MELLALIOId,
                                MapType = ConnectionMapType.Secondary,
                                UAGId = primaryMap.First().UAGId
                            };
                            // Links the cardholder's existing UnifiedAccessGroup to this access
                            // group.
                            await db.MELLALIOMaps.AddAsync(mellalioSecondaryMap);
                            await db.SaveChangesAsync();

                        // add to message list for update
                        sendMessages.Add(
                                new SendConfigMsg
                                {
                                    ItemUid = UidHelper.BuildDeviceUid(DeviceType.cHolder, 0, cardHolderId), // 0 for controller is ALL
                                    DataObject = new ConfigActivateMessage
                                    {
                                        Activate = true
                                    }
                                });
                    }
                    else
                    {
                        //IN THIS CASE CLEAR ALL AND STARY AGAIN WITH ONLY ONE MELLALIO PER CARDHOLDER

                        foreach (var map in primaryMap)
                        {
                            db.Database.ExecuteSqlRaw($"{Sql.MELLALIOMapsDelete2}",
                                 parameters: new[] { new SqlParameter("@id", map.Id) });

                            // remove associated mellalio maps
                            db.Database.ExecuteSqlRaw($"{Sql.MELLALIOMapsDeleteByUAG}",
                                parameters: new[] { new SqlParameter("@uagId", map.UAGId) });

                            await db.SaveChangesAsync();

                            // Runs after the deletes are saved, so the remaining-route count
                            // reflects the new state.
                            await SendDeleteMELLALIOMapMessages(db, _MELLALIOId, cardHolderId, sendMessages);
                        }
                    }

                    // clean up zone credential maps
                    // Zone credential mappings not in use by any Cardholders in a MELLALIO it should be removed
                    db.Database.ExecuteSqlRaw($"Delete from ZoneCredentialMaps Where ZoneCredentialMaps.Id NOT IN (select ZoneCredentialMaps.Id from ZoneCredentialMaps " +
                                            $"Inner join MELLALIOMaps on MELLALIOMaps.ZoneCredentialId=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId1=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId2=ZoneCredentialMaps.Id " +
                                            $"or MELLALIOMaps.MELLALIOId3=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId4=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId5=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId6=ZoneCredentialMaps.Id " +
                                            $"or MELLALIOMaps.MELLALIOId7=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId8=ZoneCredentialMaps.Id or MELLALIOMaps.MELLALIOId9=ZoneCredentialMaps.Id)");

                    await db.SaveChangesAsync();
                }
            }

            // Clears the access group selection once all cardholders are processed.
            await _listAppService.ClearSelection(DeviceType.AccessGroup);
            
            // Config messages are sent only after every database change above, one awaited request
            // each.
            foreach (var sendMessage in sendMessages)
            {
                await PanelCommsServiceClient.SendConfigRequestAsync(sendMessage);
            }
            // Final request asks the cardholder service to update this access group's config using
            // the UID stored earlier.
            await CardHolderServiceClient.UpdateMellalioConfigRequestAsync(_mellalioUid, ConfigCommand.Update);
        }

        // get all cardholders from selected list filtered by logged in user
        private async Task<IQueryable<CardHolder>> GetMellalioCardholdersQuery(ListCommonInput input)
        {
            // refresh mellalio id in case of a change within the filter
            _MELLALIOId = input.Id;

            // Selected cardholders visible in the operator's regions, after confirming the access
            // group in input.Id exists; the id is stored in _MELLALIOId first.
            var userId = (int)AbpSession.UserId;

            var mellalio = await _mellalioRepository.FirstOrDefaultAsync(_MELLALIOId);
            if (mellalio == null)
            {
                throw new UserFriendlyException((int)StatusCode.RecordNotExists,
                    L("RecordNotExists"));
            }

            // Selected ids are loaded into memory here and then used as an IN list in the query
            // below.
            var selectedIds = await GetSelectedItemsQuery(_cardHolderRepository).ToListAsync();

            var filteredRegionIds = await GetRegionIdsFilterAsync();

            var query =
                from cardHolder in _cardHolderRepository.GetAll()
                where cardHolder.RegionId == null || filteredRegionIds == null || filteredRegionIds.Contains((int)cardHolder.RegionId)
                where selectedIds.Contains(cardHolder.Id)
                select cardHolder;

            return query;
        }

        private async Task<IQueryable<CardHolder>> GetUagCardholdersQuery(ListCommonInput input)
        {
            // refresh mellalio id in case of a change within the filter
            _MELLALIOId = input.Id;

            // Same as the previous query but limited to cardholders linked to this access group
            // through a map row's PrimaryId and UnifiedAccessGroup.
            var userId = (int)AbpSession.UserId;

            var mellalio = await _mellalioRepository.FirstOrDefaultAsync(_MELLALIOId);
            if (mellalio == null)
            {
                throw new UserFriendlyException((int)StatusCode.RecordNotExists, L("RecordNotExists"));
            }

            var selectedIds = await GetSelectedItemsQuery(_cardHolderRepository).ToListAsync();

            var filteredRegionIds = await GetRegionIdsFilterAsync();

            // Joins map rows of this access group to their UnifiedAccessGroup and to the
            // cardholder named by PrimaryId, then applies the region and selection filters.
            var query =
                from mellalioMap in _mellalioMapRepository.GetAll()
                where mellalioMap.MELLALIOId == _MELLALIOId
                from uag in _uagRepository.GetAll().Where(x => x.Id == mellalioMap.UAGId)
                from cardHolder in _cardHolderRepository.GetAll().Where(x => x.Id == mellalioMap.PrimaryId)
                where cardHolder.RegionId == null || filteredRegionIds == null || filteredRegionIds.Contains((int)cardHolder.RegionId)
                where selectedIds.Contains(cardHolder.Id)
                select cardHolder;

            return query;
        }

        private async Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersAssignedQuery(ListCommonInput input)
        {
            // refresh mellalio id in case of a change within the filter
            _MELLALIOId = input.Id;

            // Region ids the operator may see; null means no restriction.
            var filteredRegionIds = await GetRegionIdsFilterAsync();

            var userId = (int)AbpSession.UserId;
            var allSelected = (await _servicePermissionManager.GetUserLoginPermissionAsync(userId)).AllSelected;

            // Map rows of this access group with a UnifiedAccessGroup lead to every map of that
            // UnifiedAccessGroup and to its primary maps, and each primary map gives one
            // cardholder, filtered by region.
            var query =
                from mellalioMap in _mellalioMapRepository.GetAll()
                where mellalioMap.UAGId > 0
                where mellalioMap.MELLALIOId == _MELLALIOId
                from secondaryMap1 in _mellalioMapRepository.GetAll().Where(x => x.UAGId == mellalioMap.UAGId)
                from primaryMap1 in _mellalioMapRepository.GetAll().Where(x => x.MapType == ConnectionMapType.Primary)
                    .Where(x => x.UAGId == mellalioMap.UAGId)
                from cardHolder in _cardHolderRepository.GetAll().Where(x => x.Id == primaryMap1.PrimaryId)
                where cardHolder.RegionId == null || filteredRegionIds == null || filteredRegionIds.Contains((int)cardHolder.RegionId)

                select new CardHolderForViewDto
                {
                    // Only the fields shown in the grid are projected.
                    Id = cardHolder.Id,
                    RegionId = cardHolder.RegionId,
                    FirstName = cardHolder.FirstName,
                    LastName = cardHolder.LastName,
                    Email = cardHolder.Email,
                };

            return query;
        }
        // main method to list all cardholders assigned to a MELLALIO
        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetAssignedList(ListCommonInput input)
        {
            // Assigned cardholders for the access group in input.Id, sorted and paged by the
            // shared helper.
            var query = await GetAllCardholdersAssignedQuery(input);

            return await ProcessCardholderViewResult(query, input);
        }
                
        private async Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersUnassignedQuery(ListCommonInput input)
        {
            // refresh mellalio id in case of a change within the filter
            _MELLALIOId = input.Id;

            // Region ids the operator may see; null means no restriction.
            var filteredRegionIds = await GetRegionIdsFilterAsync();

            var userId = (int)AbpSession.UserId;
            var allSelected = (await _servicePermissionManager.GetUserLoginPermissionAsync(userId)).AllSelected;

            // All region-visible cardholders minus those linked to this access group by a map row
            // with a UnifiedAccessGroup; Except compares every projected column, so both sides
            // project the same fields.
            var query = (
                // get cardholders with no access control
                from cardHolder in _cardHolderRepository.GetAll()
                where cardHolder.RegionId == null || filteredRegionIds == null || filteredRegionIds.Contains ((int) cardHolder.RegionId)

                select new CardHolderForViewDto
                    {
                        Id = cardHolder.Id,
                        RegionId = cardHolder.RegionId,
                        FirstName = cardHolder.FirstName,
                        LastName = cardHolder.LastName,
                        Email = cardHolder.Email,
                    }).Distinct()
                .Except
                (from mellalioMap in _mellalioMapRepository.GetAll()
                 where mellalioMap.MELLALIOId == _MELLALIOId
                 where mellalioMap.UAGId > 0
                 from cardHolder in _cardHolderRepository.GetAll().Where(x => x.Id == mellalioMap.PrimaryId)
                 where cardHolder.RegionId == null || filteredRegionIds == null || filteredRegionIds.Contains((int)cardHolder.RegionId)

                 select new CardHolderForViewDto
                 {
                     Id = cardHolder.Id,
                     RegionId = cardHolder.RegionId,
                     FirstName = cardHolder.FirstName,
                     LastName = cardHolder.LastName,
                     Email = cardHolder.Email,
                 });

            return query;
        }

        // main method to list all cardholders not assigned to a MELLALIO
        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetUnassignedList(ListCommonInput input)
        {
            // Unassigned cardholders for the access group in input.Id, sorted and paged by the
            // shared helper.
            var query = await GetAllCardholdersUnassignedQuery(input);

            return await ProcessCardholderViewResult(query, input);
        }

        /// <summary>
        /// Sorts with a dynamic LINQ string, defaulting to last name then id, pages by the input,
        /// and counts the unpaged query so the total covers every match.
        /// </summary>
        private async Task<PagedResultDto<TViewDto>> ProcessCardholderViewResult<TViewDto>(IQueryable<TViewDto> query, ListCommonInput input)
        {
            // get specifically cardholders for current environment for mellalio / uag
            var pagedAndFilteredCardHolders = query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname, id asc" : input.Sorting)
                .PageBy(input);

            var totalCount = await query.CountAsync();

            var cardHolders = await pagedAndFilteredCardHolders.ToListAsync();

            return new PagedResultDto<TViewDto>(totalCount, cardHolders);
        }


        // command to add an entity to the selected list
        private async Task AssignCardholdersBackground()
        {
            // ADD makes the shared pass clear this access group's maps and build new ones for the
            // selection.
            _Assign = ListOperationType.ADD;
            await AssignCardHoldersBackground();
        }

        // command to remove an entity from the selected list
        private async Task UnassignCardholdersBackground()
        {
            // REMOVE makes the shared pass delete the maps of each selected cardholder without
            // clearing the rest.
            _Assign = ListOperationType.REMOVE;
            await AssignCardHoldersBackground();
        }

        /// <summary>
        /// Records the access group and user now and prepares the cardholder selection; the handler
        /// starts the unassign pass on a new task after the unit of work completes, so the caller
        /// gets true before any maps change.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int id, DeviceType deviceType)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // The background pass reads _MELLALIOId, _userId and the prepared selection set
                // below.
                await Task.Factory.StartNew(UnassignCardholdersBackground);
            };

            _MELLALIOId = id;
            _userId = (int)GetCurrentUser().Id;

            // The cardholder selection is prepared inside the request, before the background pass
            // reads it.
            await PrepareSelectedList(DeviceType.cHolder);

            return true;
        }

        protected override async Task<bool> AssignSelectedItems(int id, DeviceType deviceType)
        {
            // Assign counterpart: after commit, the handler starts the assign pass on a new task
            // that replaces this access group's cardholder maps with the selection.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignCardholdersBackground);
            };
            
            _MELLALIOId = id;
            _userId = (int)GetCurrentUser().Id;

            // The cardholder selection is prepared inside the request, before the background pass
            // reads it.
            await PrepareSelectedList(DeviceType.cHolder);

            return true;
        }

        // helper function to get all matching IDs for a filter
        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            // Ids of assigned cardholders for input.Id, sorted by last name unless a sort is given
            // and capped at 5000; param is cast with "as".
            var input = param as ListCommonInput;

            var entities = await GetAllCardholdersAssignedQuery(input);

            var sortedQuery = entities.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting);

            return (await sortedQuery.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            // Passes the id collector and the assigned query to the base helper.
            return await SelectAllAssignedHelper<CardHolderForViewDto>(
                input,
                GetAllAssignedItemsQuery,
                GetAllCardholdersAssignedQuery);
        }

        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            // Ids of unassigned cardholders for input.Id, sorted by last name unless a sort is
            // given and capped at 5000.
            var input = param as ListCommonInput;

            var entities = await GetAllCardholdersUnassignedQuery(input);

            var sortedQuery = entities.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting);

            return (await sortedQuery.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 })
                .ToListAsync()).Select(x => x.Id).ToList();
        }

        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            // UpdateSelectAll collects ids through GetAllUnassignedItemsQuery and reports whether
            // select-all is set.
            var result = await UpdateSelectAll(input, GetAllUnassignedItemsQuery);

            if (result.SelectedAll)
            {
                // in this case you need to subtract the selected list from the total count
                var query = await GetAllCardholdersUnassignedQuery(new ListCommonInput { Id = input.Id });
                // With select-all set, the result count is subtracted from the total unassigned
                // count. Example: 120 unassigned and a result count of 20 gives 100.
                result.Count = await query.CountAsync() - (int)result.Count;
            }

            return result.Count;
        }

        // gets selected items IDs filtered by userID (current logged in user) - not MELLALIO matched because this was already processed (see main method)
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> a)
        {
            // The repository argument is ignored; selected ids are always read for the cardholder
            // repository.
            return base.GetSelectedItemsQuery(_cardHolderRepository);
        }

        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType deviceType)
        {
            // With _allSelected set, the selection is taken as every cardholder assigned to
            // _MELLALIOId instead of the stored list.
            if (_allSelected)
            {
                // OnlySelected is set, but the assigned query reads only Id from this input.
                var input = new ListCommonInput { Id = _MELLALIOId, OnlySelected = true };

                // get from the server - based on device sub-type 
                Task<IQueryable<CardHolderForViewDto>> query = deviceType switch
                {
                    DeviceType.cHolder => GetAllCardholdersAssignedQuery(input),
                    _ => null
                };

                // Blocks on the task's Result; any device type other than cHolder gives a null
                // query and so a null result.
                return (query?.Result.Select(x => x.Id));
            }
            else
            {
                // Without select-all, the stored cardholder selection is read.
                return base.GetSelectedItemsQuery(_cardHolderRepository);
            }
        }
    }
}
