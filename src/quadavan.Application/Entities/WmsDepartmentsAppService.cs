/*
 * Serves department records and the custom fields assigned to them. It lists, filters, pages,
 * creates, edits, copies and deletes departments, stores a card design per department as a blob,
 * and moves custom fields between a department's assigned and unassigned lists. An assignment is a
 * CustomMap row of type CardHolderDepartment, with the department as PrimaryId and the custom
 * field as ItemId, while a user's bulk selection is held in SelectedToTable rows keyed by that
 * user. Bulk delete, assign and unassign first build the selection through the base class, then
 * hook the current unit of work's Completed event so the real work runs in the background on a
 * fresh DbContext. The fields _assignCustomField, _departmentId and _departmentAuditHelper carry
 * state from the request into those overrides and background tasks, so they must be set around
 * PrepareSelectedList.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.UI;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Auditing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using System;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Threading;
using NPOI.Util;
using System.Text.Json;
using NPOI.SS.Formula.Functions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using System.Collections.Generic;
using Abp.Runtime.Session;
using static quadavan.Services.quadavanServiceDbContext;
using Abp.Domain.Uow;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Administration.Departments", "Pages.CardHolders", "Pages.Administration.CustomFields")]
    public partial class WmsDepartmentsAppService : quadavanOperationListAppServiceBase<CustomFieldDto>, IWmsDepartmentsAppService
    {
        /// <summary>
        /// Repositories used inside the request's unit of work. The background methods do not use
        /// them and open their own DbContext instead.
        /// </summary>
        private readonly IRepository<Department> _departmentRepository;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<CustomField> _customFieldRepository;
        private readonly IRepository<BlobData> _blobDataRepository;
        private readonly ICustomFieldsAppService _customFieldsAppService;

        /// <summary>
        /// Shared by Update and the background assign/unassign path. Each use calls
        /// InitDepartmentAudit first, then adds change logs, then calls SendAuditLog.
        /// </summary>
        private DepartmentAuditHelper _departmentAuditHelper;
        /// <summary>
        /// The department whose custom fields are being assigned or unassigned. It is set before
        /// PrepareSelectedList and read later by the background task once the unit of work
        /// completes.
        /// </summary>
        private int _departmentId;
        /// <summary>
        /// True only while AssignSelectedItems or UnassignSelectedItems runs PrepareSelectedList.
        /// It makes SetSelectedItemsInprogress skip the delete checks and makes
        /// GetSelectedItemsQuery read custom fields instead of departments.
        /// </summary>
        private bool _assignCustomField = false;

        /// <summary>
        /// The list service and the custom map repository go to the base class, which keeps the
        /// selection state this service builds on.
        /// </summary>
        public WmsDepartmentsAppService(IListAppService listAppService,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Department>  departmentRepository,
            IRepository<CardHolder> cardHolderRepository,
            IRepository<CustomMap> customMapRepository,
            IRepository<CustomField> customFieldRepository,
            IRepository<BlobData> blobDataRepository,
            ICustomFieldsAppService customFieldsAppService):base(listAppService, customMapRepository)
        {
            _departmentRepository = departmentRepository;
            _cardHolderRepository = cardHolderRepository;
            _customFieldRepository = customFieldRepository;
            _blobDataRepository = blobDataRepository;
            _customFieldsAppService = customFieldsAppService;

            // Needed so the bulk delete, assign and unassign methods can hook the Completed event
            // of the current unit of work.
            _unitOfWorkManager = unitOfWorkManager;

            // A single helper instance is created per service instance and reused for every later
            // audit that goes through the field.
            _departmentAuditHelper = new DepartmentAuditHelper();
        }

        /// <summary>
        /// Builds the untracked department list query. It applies the user's default-mapping
        /// restriction, projects to DepartmentForViewDto, then applies up to three optional
        /// filters.
        /// </summary>
        private async Task<IQueryable<DepartmentForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            // Requires a logged-in user, because UserId.Value throws when the session has no user.
            var userId = (int)AbpSession.UserId.Value;
            // Any UserDefaultMapping row for this user switches the list to only the departments
            // mapped to that user.
            var hasDefaultMatched = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.UserDefaultMapping && x.PrimaryId == userId)
                .AnyAsync();

            // Example: user 7 with default-mapping rows whose ItemId are 2 and 5 sees only
            // departments 2 and 5. A user with no such rows sees every department.
            var filteredDepartments = !hasDefaultMatched? _departmentRepository.GetAll(): 
                from dept in _departmentRepository.GetAll()
                join cmap in _customMapRepository.GetAll()
                on new { PrimaryId = dept.Id, MapType = MappingType.UserDefaultMapping } equals
                new { PrimaryId = cmap.ItemId, MapType = cmap.MapType }
                where cmap.PrimaryId == userId
                select dept;

            // The DTO carries Name and Notes both at the top level and inside Department. The
            // filters below use the nested paths, and the default sort uses the top-level Name.
            var query = from o in filteredDepartments
                        select new DepartmentForViewDto
                        {
                            Id = o.Id,
                            Name = o.Name,
                            Notes = o.Notes,
                            Department = new DepartmentDto
                            {
                                Name = o.Name,
                                Notes = o.Notes,
                                ReadOnly = o.ReadOnly,
                                Id = o.Id
                            }
                        };

            // The general filter applies only when non-empty. It is upper-cased and matched
            // against the department name and notes through UpperBetweenExcept, honouring
            // ExactMatch.
            query = query.WhereIf(!input.Filter.IsNullOrEmpty(), input.Filter?.ToUpper().UpperBetweenExcept<DepartmentForViewDto>(input.ExactMatch, e => e.Department.Name, e => e.Department.Notes));
            // The name and notes filters are case-insensitive substring matches, and each is
            // skipped when blank.
            query = query.WhereIf(!string.IsNullOrWhiteSpace(input.NameFilter), e => e.Department.Name.ToUpper().Contains(input.NameFilter.ToUpper()));
            query = query.WhereIf(!string.IsNullOrWhiteSpace(input.NotesFilter), e => e.Department.Notes.ToUpper().Contains(input.NotesFilter.ToUpper()));

            return query;
        }

        /// <summary>
        /// Returns one page of departments along with the total number of matches.
        /// </summary>
        public async Task<PagedResultDto<DepartmentForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filteredDepartments = await GetAllQuery(input);

            // Falls back to ascending name order when no sort is given. Sorting is a dynamic LINQ
            // expression string.
            var pagedAndFilteredDepartments = filteredDepartments
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                .PageBy(input);

            // Counts the filtered query before paging, so TotalCount is the number of matches
            // rather than the page size.
            var totalCount = await filteredDepartments.CountAsync();

            var dbList = await pagedAndFilteredDepartments.ToListAsync();

            return new PagedResultDto<DepartmentForViewDto>(
                totalCount,
                dbList
            );
        }

        /// <summary>
        /// Counts through a new, empty input, so the count ignores both the caller's filters and
        /// param.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var filteredDepartments = await GetAllQuery(new GetAllWmsCommonsInput());
            return await filteredDepartments.CountAsync();
        }

        /// <summary>
        /// Returns IDs for select-all, sorted like GetAll but capped at the first 5000 matches. The
        /// as cast gives null for a parameter of any other type.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            GetAllWmsCommonsInput input = filterParam as GetAllWmsCommonsInput;
            var filteredDepartments = await GetAllQuery(input);
            var pagedAndFilteredDepartments = filteredDepartments
                               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            var data = await pagedAndFilteredDepartments.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync();
            return data.Select(x => x.Id)
                        .ToList();

        }

        /// <summary>
        /// Starts a bulk delete of the user's selected departments. The actual deletion happens in
        /// ProcessBatchDeleteBackgound once the unit of work has completed.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            // Subscribed before PrepareSelectedList, so the background delete starts only after
            // this unit of work completes and the selection rows it wrote are committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
            };
            await PrepareSelectedList(DeviceType.Departments);
        }

        /// <summary>
        /// Guard run by the base class before it marks items in progress. For deletion, it refuses
        /// the batch if any selected department is read-only or in use.
        /// </summary>
        protected override async Task SetSelectedItemsInprogress()
        {
            if (! _assignCustomField)
            {
                // The whole batch is rejected if GetDeleteQueryReadOnlyTemplate reports a
                // read-only record among the selection.
                if (this.GetDeleteQueryReadOnlyTemplate(_allSelected, _userId, _customMapRepository, _departmentRepository))
                {
                    throw new UserFriendlyException(8, L("CannotDeleteSystemDefaultRecord"));
                }

                // A single card holder referencing any selected department blocks the entire
                // delete, not just that one department.
                var inuse = await _cardHolderRepository.FirstOrDefaultAsync(x => (_selectedList.Contains((int)x.DepartmentId)));
                if (inuse != null)
                {
                    //UI Message: This Department cannot be deleted because it is currently in use.
                    throw new UserFriendlyException(8, L("CannotDeleteInUseRecord"));
                }
            }
            // Runs only when the checks pass, and runs without the checks during custom-field
            // assignment.
            await base.SetSelectedItemsInprogress();
        }

        /// <summary>
        /// Select-all for the department list. The flag tells the base class whether a general
        /// filter is active.
        /// </summary>
        public async Task<int> SelectAll(GetAllWmsCommonsInput input) => 
            await UpdateSelectAll<GetAllWmsCommonsInput>(input, !string.IsNullOrWhiteSpace(input.Filter));


        /// <summary>
        /// Background delete of the user's selected departments, with their custom-field
        /// assignments and audit records, clearing in-progress state in batches of 10.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            // Uses its own context because it runs after the request's unit of work has completed.
            using var db = CreateDbContext();

            // The selection is re-read from the SelectedToTable rows for _userId, so the delete
            // works on exactly what PrepareSelectedList stored.
            var selectedItems = await db.CustomMaps.Where(x => x.MapType == MappingType.SelectedToTable && x.PrimaryId == _userId)
                                .Select(x => x.ItemId).ToListAsync();

            var mapList = new List<int>();
            foreach (var id in selectedItems)
            {
                var department = await db.Departments.FirstOrDefaultAsync(x => x.Id == id);

                if (department != null)
                {
                    // Remove is only tracked and takes effect at the final SaveChangesAsync. The
                    // raw SQL on the next lines runs at once, deleting the department's
                    // CardHolderDepartment mapping rows.
                    db.Departments.Remove(department);
                    var deleteSql = $"delete from UmsCustomMap where PrimaryId = {id} and MapType = {(int)MappingType.CardHolderDepartment}";
                    await db.Database.ExecuteSqlRawAsync(deleteSql);

                    //create the audit record
                    var departmentAuditHelper = new DepartmentAuditHelper();
                    // The audit receives the removed entity as the old state and null as the new
                    // state, with the action marked Deleted.
                    departmentAuditHelper.InitDepartmentAudit(null, department, _userId, DbActionType.Deleted);

                    await departmentAuditHelper.SendAuditLog();
                }
                // Every ID counts towards the batch, whether or not it was found. With 23
                // selected, ClearInProgessList runs after 10 and after 20, and the call after the
                // loop handles the last 3.
                mapList.Add(id);
                if (mapList.Count == 10)
                {
                    await ClearInProgessList(db, mapList);
                    mapList.Clear();
                }
            }
            await ClearInProgessList(db);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Builds an operator-activity event for a department and returns the event client's
        /// result. The device UID is built from the department ID, ParentUid carries the name, and
        /// ControllerInfo carries the action name.
        /// </summary>
        private async Task<bool> RaiseEventAsync(DbActionType dbActionType, int id, string name, int? regionId)
        {
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Departments, 0, id);
            var eventCosInfo = new EventCosInfo()
            {
                DeviceUid = deviceUid,
                ParentUid = name,
                OperatorId = _userId,
                TenantId = _tenantId,
                EventCode = EventCode.Operator_Activity,
                EventInfoData = new EventInfoData() { ControllerInfo = dbActionType.ToString() },
                RegionId = regionId
        };

            var result = await EventServiceClient.RaiseOperatorDbEventAsync(eventCosInfo);

            return result;
        }

        /// <summary>
        /// Uses two queries: first the custom field IDs mapped to the department as
        /// CardHolderDepartment, then those fields. The fields are projected in memory so
        /// TranslateResourceLabels can localise their labels. A department with no assignments
        /// yields an empty list.
        /// </summary>
        private async Task<IList<CustomFieldDto>> GetCustomFieldDtosAsync(int departmentId)
        {
            // get current Department assigned custom fields
            var currentAssigned = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == departmentId)
                .Select(x => x.ItemId)
                .ToListAsync();

            var customFields = await _customFieldRepository.GetAll()
                    .Where(x => currentAssigned.Contains(x.Id))
                    .ToListAsync();

            var customFieldDtos = customFields
                .Select(x => new CustomFieldDto
                {
                    Id = x.Id,
                    TypeId = x.CustomType,
                    TypeText = x.ResourceLabels.IsNullOrEmpty() ? string.Empty : TranslateResourceLabels(x.ResourceLabels)
                })
                .ToList();

            return customFieldDtos;
        }

        public async Task<DepartmentForViewDto> GetDepartmentForView(int id)
        {
            // GetAsync throws for an unknown ID, unlike the FirstOrDefaultAsync calls used
            // elsewhere in this service.
            var department = await _departmentRepository.GetAsync(id);

            var output = ObjectMapper.Map<DepartmentForViewDto>(department);
            output.CustomFieldDtos = await GetCustomFieldDtosAsync(id);

            return output;
        }

        [AbpAuthorize("Pages.Administration.Departments")]
        public async Task<DepartmentEditDto> GetDepartmentForEdit(EntityDto input)
        {
            // FirstOrDefaultAsync yields null for an unknown ID, and that null is passed to the
            // mapper as is.
            var department = await _departmentRepository.FirstOrDefaultAsync(input.Id);
            return ObjectMapper.Map<DepartmentEditDto>(department);
        }
        
        /// <summary>
        /// An ID above zero means edit, while null, zero or negative means create. Create writes
        /// the new ID back into input.Id, which is why the event and the return value can cast it
        /// after the call.
        /// </summary>
        public async Task<int> CreateOrEdit(DepartmentEditDto input)
        {
            if (input.Id != null && input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
                // Only creation raises an Added event here. Edits are recorded through the audit
                // helper in Update.
                await RaiseDbActionEventAsync(DeviceType.Departments, DbActionType.Added, (int)input.Id, input.Name);
            }
            return (int)input.Id;
        }

        [AbpAuthorize("Pages.Administration.Departments.Create")]
        protected virtual async Task Create(DepartmentEditDto input)
        {
            // The tenant is set only in a tenant session. InsertAndGetIdAsync returns the
            // generated ID, which the copy step needs.
            var department = ObjectMapper.Map<Department>(input);

            if (AbpSession.TenantId != null)
            {
                department.TenantId = AbpSession.TenantId;
            }
            var id = await _departmentRepository.InsertAndGetIdAsync(department);

            var departmentId = id;
            // When CopyEntityId is set, the new department receives the source department's
            // custom-field assignments and card design.
            if (input.CopyEntityId > 0 && departmentId > 0)
            {
                var currentAssigned = await _customMapRepository.GetAll()
                    .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == input.CopyEntityId)
                    .ToListAsync();
                foreach (var cmap in currentAssigned)
                {
                    if (currentAssigned.Find(x => x.ItemId == cmap.ItemId && x.PrimaryId == departmentId) == null)
                    {
                        // Each copied row keeps the source row's ItemId but points PrimaryId at
                        // the new department.
                        await _customMapRepository.InsertOrUpdateAsync(new CustomMap()
                        {
                            CreationTime = System.DateTime.Now,
                            TenantId = AbpSession.TenantId,
                            MapType = MappingType.CardHolderDepartment,
                            PrimaryId = departmentId,
                            ItemId = cmap.ItemId,
                        });
                    }
                }

                //copy the department "design card" attributes
                var designCard = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == input.CopyEntityId && x.BlobType == BlobType.Departments);
                // The source design blob's Content becomes the new department's card design under
                // the same blob type.
                if (designCard != null)
                {
                    var photoidCfg = new BlobData
                    {
                        RefId = departmentId,
                        BlobType = BlobType.Departments,
                        Content = designCard.Content
                    };
                    await _blobDataRepository.InsertOrUpdateAsync(photoidCfg);
                }
            }

            // Writes the new ID back so CreateOrEdit can return it.
            input.Id = departmentId;
        }

        [AbpAuthorize("Pages.Administration.Departments.Edit")]
        protected virtual async Task Update(DepartmentEditDto input)
        {
            // The cast assumes input.Id has a value. CreateOrEdit guarantees this by calling
            // Update only for IDs above zero.
            var department = await _departmentRepository.FirstOrDefaultAsync((int)input.Id);

            //create the audit record
            _departmentAuditHelper.InitDepartmentAudit(input, department, (int)AbpSession.UserId, DbActionType.Modified);
            // The audit init and the name and notes change logs compare input with the entity
            // while it still holds the old values, so they must run before the mapping below.
            _departmentAuditHelper.AddDepartmentNameChangeLog(input, department);
            _departmentAuditHelper.AddDepartmentNotesChangeLog(input, department);

            // Copies the edited values onto the tracked entity. No explicit repository update call
            // follows.
            ObjectMapper.Map(input, department);

            await _departmentAuditHelper.SendAuditLog();
        }

        /// <summary>
        /// Deletes one department after checking that no card holder uses it and that it is not
        /// read-only. An unknown ID that no card holder references does nothing.
        /// </summary>
        [AbpAuthorize("Pages.Administration.Departments.Delete")]
        public async Task Delete(EntityDto input)
        {
            var inuse = await _cardHolderRepository.FirstOrDefaultAsync(x => (x.DepartmentId == input.Id));
            if (inuse == null)
            {
                var department = await _departmentRepository.FirstOrDefaultAsync(input.Id);
                if (department != null)
                {
                    // ReadOnly is nullable, and only an explicit true blocks the deletion.
                    if (department.ReadOnly.HasValue && department.ReadOnly.Value)
                    {
                        throw new UserFriendlyException(8, L("CannotDeleteSystemDefaultRecord"));
                    }

                    await _departmentRepository.DeleteAsync(input.Id);
                    // Also removes the department's CardHolderDepartment mapping rows, so none are
                    // left pointing at the deleted department.
                    await _customMapRepository.DeleteAsync(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == input.Id);

                    //create the audit record
                    var departmentAuditHelper = new DepartmentAuditHelper();
                    departmentAuditHelper.InitDepartmentAudit(null, department, (int)AbpSession.UserId, DbActionType.Deleted);

                    await departmentAuditHelper.SendAuditLog();
                }
            }
            else
            {
                //UI Message: This Department cannot be deleted because it is currently in use.
                throw new UserFriendlyException(8, L("CannotDeleteInUseRecord"));

            }
        }

        public Task<PagedResultDto<CustomFieldDto>> GetAllCustomFields(GetAllWmsCommonsInput input)
        {
            // Delegates to the custom fields service for the full custom field list.
            return _customFieldsAppService.GetAll(input);
        }

        /// <summary>
        /// Specific - Contacts can access list panel from CardHolders, and needs a DepartmentId to query the current assigned 
        /// </summary>
        [HttpPost]
        public async Task InitialiseList(InitListDto initListDto)
        {
            // Initialises the assigned list, then marks each custom field currently assigned to
            // RecordId as checked through UpdateSelection. Any other device type throws
            // NotSupportedException.
            if (initListDto.DeviceType == DeviceType.Departments)
            {
                await _listAppService.InitialiseAssignedList(initListDto);

                // Saves what InitialiseAssignedList wrote before the selection is updated on top
                // of it.
                await _unitOfWorkManager.Current.SaveChangesAsync();

                var currentAssigned = await _customMapRepository.GetAll()
                    .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == initListDto.RecordId)
                    .Select(x => x.ItemId)
                    .ToListAsync();

                var aList = await _customFieldRepository.GetAll()
                    .Where(x => currentAssigned.Contains(x.Id))
                    .Select(x => new ListItem() { Id = x.Id, Checked = true })
                    .ToListAsync();

                var listInput = new ListSelectionDto() { ListItems = aList };
                await _listAppService.UpdateSelection(listInput);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Expects a JSON array of resource keys. Each key is localised with L and the result is
        /// serialised back as a JSON array, so a two-key array becomes an array of the two
        /// localised texts. Text that is not valid JSON throws.
        /// </summary>
        string TranslateResourceLabels(string resourceLabels)
        {
            var resourceLabelList = System.Text.Json.JsonSerializer.Deserialize<IList<string>>(resourceLabels);
            var response = System.Text.Json.JsonSerializer.Serialize(
                    resourceLabelList.Select(x => L(x)));

            return response;
        }

        public async Task<int> SelectAllCustomFields(GetAllWmsCommonsInput input)
        {
            // Select-all over the whole custom field list, using the two custom-field query
            // methods below in place of the department ones.
            return await UpdateSelectAll(input, GetAllCustomFieldQuery, GetAllCustomFieldQueryCount, !string.IsNullOrWhiteSpace(input.Filter));
        }

        protected async Task<int> GetAllCustomFieldQueryCount<T>(T param)
        {
            // Counts every custom field; the parameter is not used.
            var filteredCustomField = _customFieldRepository.GetAll();

            return await filteredCustomField.CountAsync();
        }

        protected async Task<IList<int>> GetAllCustomFieldQuery<T>(T filterParam)
        {
            // Sets MaxResultCount to 5000 on the caller's input before fetching, so only the first
            // 5000 custom field IDs are returned.
            GetAllWmsCommonsInput input = filterParam as GetAllWmsCommonsInput;
            input.MaxResultCount = 5000;
            var data = await GetAllCustomFields(input);
            return data.Items.Select(x => x.Id)
                        .ToList();
        }

        /// <summary>
        /// The assigned panel lists custom fields for input.Id, combined with the user's selection
        /// state.
        /// </summary>
        protected override async Task<PagedResultDto<CustomFieldDto>> GetAssignedList(ListCommonInput input)
        {
            var filteredPictures = await GetAllCustomFieldsAssignedQuery(input);

            return await ProcessResponseAsync(input, filteredPictures);
        }

        /// <summary>
        /// Sorts by CustomType when no sort is given, and maps the client's resourceLabels column
        /// name to the DTO's typeText property. Counting and listing run synchronously, and the
        /// result is wrapped in a completed task.
        /// </summary>
        protected override async Task<PagedResultDto<TDto>> ProcessResponseAsync<TDto>(ListCommonInput input, IQueryable<TDto> filteredDevices)
        {
            var pagedAndFilteredDevices = filteredDevices
               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CustomType asc" : input.Sorting.Replace("resourceLabels", "typeText"))
               .PageBy(input);

            var totalCount = filteredDevices.Count();

            var dbList = pagedAndFilteredDevices.ToList();

            return await Task.FromResult(new PagedResultDto<TDto>(
                totalCount,
                dbList
            ));
        }

        private async Task<IQueryable<CustomFieldDto>> GetAllCustomFieldsAssignedQuery(ListCommonInput input)
        {
            // No filter gives an empty match list. Otherwise GetMathedListAsync supplies the IDs
            // matched by the filter text.
            var listMatchedText = input.Filter.IsNullOrWhiteSpace() ? new List<int>() : await GetMathedListAsync(input.Filter);
            // allSelected is the base class's select-all state for this user, and it decides how
            // selectedItems and listMatchedText combine below.
            var allSelected = await GetSelectedAllTemplateAsync(_userId, MappingType.Department, listMatchedText);

            var selectedItems = await _customMapRepository.GetAll()
                    .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == input.Id)
                    .Select(x => x.ItemId)
                    .ToListAsync();


            // When allSelected with no record ID, keeps fields neither assigned nor matched, and
            // with a record ID keeps fields not assigned but matched. Otherwise keeps fields
            // assigned or matched. Example: assigned {1,2}, matched {3} and allSelected false
            // gives {1,2,3}.
            var currentAssigned = await _customFieldRepository.GetAll()
                .Where(x => allSelected ?
                (input.Id == null || input.Id == 0 ?
                    (!selectedItems.Contains(x.Id) && !listMatchedText.Contains(x.Id)) : (!selectedItems.Contains(x.Id) && listMatchedText.Contains(x.Id))):
                (input.Id == null || input.Id == 0 ? 
                    (selectedItems.Contains(x.Id) || listMatchedText.Contains(x.Id)) : (selectedItems.Contains(x.Id)) || listMatchedText.Contains(x.Id)))
                 .Select(x => x.Id).ToListAsync();

            // The ID list is resolved first, then re-queried and projected so labels can be
            // translated. The text filter then runs on the translated TypeText.
            var customFields = _customFieldRepository.GetAll()
                                 .Where(x => currentAssigned.Contains(x.Id))
                                 .Select(x => new CustomFieldDto
                                 {
                                     Id = x.Id,
                                     TypeId = x.CustomType,
                                     TypeText = x.ResourceLabels.IsNullOrEmpty() ?
                                     string.Empty :
                                     TranslateResourceLabels(x.ResourceLabels)
                                 })
                                 .WhereIf(!input.Filter.IsNullOrEmpty(), input.Filter?.ToUpper().UpperBetweenExcept<CustomFieldDto>(input.ExactMatch, e => e.TypeText));

            return customFields;
        }

        /// <summary>
        /// The unassigned panel, paged and sorted the same way as the assigned panel.
        /// </summary>
        protected override async Task<PagedResultDto<CustomFieldDto>> GetUnassignedList(ListCommonInput input)
        {
            var filteredPictures = await GetAllCustomFieldsUnassignedQuery(input);

            return await ProcessResponseAsync(input, filteredPictures);
        }


        private async Task<IQueryable<CustomFieldDto>> GetAllCustomFieldsUnassignedQuery(ListCommonInput input)
        {
            // An empty filter gives an empty match list, as in the assigned query.
            var listMatchedText = input.Filter.IsNullOrWhiteSpace() ? new List<int>() : await GetMathedListAsync(input.Filter);
            var allSelected = await GetSelectedAllTemplateAsync(_userId, MappingType.CardHolderDepartment, listMatchedText);

            var selectedItems = await _customMapRepository.GetAll()
                    .Where(x => x.MapType == MappingType.CardHolderDepartment && x.PrimaryId == input.Id)
                    .Select(x => x.ItemId)
                    .ToListAsync();

            // When allSelected, keeps fields that are assigned or not matched; otherwise keeps
            // fields not assigned but matched. The result does not depend on whether input.Id is
            // set. Example: assigned {1,2}, matched {2,3} and allSelected false gives {3}.
            var currentUnassigned = await _customFieldRepository.GetAll()
                .Where(x => allSelected ?
                (input.Id == null || input.Id == 0 ? 
                    (selectedItems.Contains(x.Id) || !listMatchedText.Contains(x.Id)) : (selectedItems.Contains(x.Id) || !listMatchedText.Contains(x.Id))) :
                (input.Id == null || input.Id == 0 ? 
                    (!selectedItems.Contains(x.Id) && listMatchedText.Contains(x.Id)) : (!selectedItems.Contains(x.Id) && listMatchedText.Contains(x.Id))))
                .Select(x => x.Id).ToListAsync();

            // Re-queries by the resolved IDs to project translated labels, then applies the text
            // filter to TypeText.
            var customFields = _customFieldRepository.GetAll()
                                 .Where(x => currentUnassigned.Contains(x.Id))
                                 .Select(x => new CustomFieldDto
                                 {
                                     Id = x.Id,
                                     TypeId = x.CustomType,
                                     TypeText = x.ResourceLabels.IsNullOrEmpty() ? string.Empty : TranslateResourceLabels(x.ResourceLabels)
                                 })
                                 .WhereIf(!input.Filter.IsNullOrEmpty(), input.Filter?.ToUpper().UpperBetweenExcept<CustomFieldDto>(input.ExactMatch, e => e.TypeText));

            return customFields;
        }

        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            // Select-all among assigned fields, handing the base helper both the ID list and the
            // query builder.
            return await SelectAllAssignedHelper(input, GetAllAssignedItemsQuery, GetAllCustomFieldsAssignedQuery);
        }

        /// <summary>
        /// Returns IDs for select-all among assigned fields, using the same sort as the list view
        /// and capped at 5000.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredAssigned = await GetAllCustomFieldsAssignedQuery(input);

            var pagedAndFilteredAssigned = filteredAssigned
               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CustomType asc" : input.Sorting.Replace("resourceLabels", "typeText"))
               .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var data = pagedAndFilteredAssigned.ToList();
            return data.Select(x => x.Id)
                            .ToList();
        }

        /// <summary>
        /// When the base class reports SelectedAll, the count becomes the record's unassigned total
        /// minus the returned count. For example, 30 unassigned and 4 returned gives 26.
        /// </summary>
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            var result = await UpdateSelectAll(input, GetAllUnassignedItemsQuery, true);
            if (result.SelectedAll)
            {
                // Uses a new input carrying only the record ID, so the total ignores the text
                // filter.
                var filteredUnassigned = await GetAllCustomFieldsUnassignedQuery(new ListCommonInput() { Id = input.Id});

                result.Count = filteredUnassigned.Count() - result.Count;
            }

            return result.Count;
        }

        /// <summary>
        /// Returns IDs for select-all among unassigned fields, using the same sort as the list view
        /// and capped at 5000.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredUnassigned = await GetAllCustomFieldsUnassignedQuery(input);

            var pagedAndFilteredUnassigned = filteredUnassigned
               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CustomType asc" : input.Sorting.Replace("resourceLabels", "typeText"))
               .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            var data = pagedAndFilteredUnassigned.ToList();
            return data.Select(x => x.Id)
                            .ToList();
        }

        /// <summary>
        /// Chooses which table the base class reads selected IDs from, based on _assignCustomField.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            if (_assignCustomField)
            {
                return GetSelectedItemsQuery(_customFieldRepository);
            }
            else
            {
                return GetSelectedItemsQuery(_departmentRepository);
            }
        }

        /// <summary>
        /// Hooks the background assignment onto unit-of-work completion, then prepares the
        /// selection as custom fields. _departmentId and the flag must be set before
        /// PrepareSelectedList; the flag is reset afterwards, while _departmentId stays set for the
        /// background task.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int departmentId, DeviceType deviceType)
        {
            //background processing
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignSelectedCustomFieldsBackground, CancellationToken.None);
            };

            _departmentId = departmentId;
            _assignCustomField = true;
            await PrepareSelectedList(DeviceType.CustomFields);
            _assignCustomField = false;
            return true;
        }

        /// <summary>
        /// Same sequence as AssignSelectedItems, except the background task removes the mappings
        /// instead of adding them.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int departmentId, DeviceType deviceType)
        {
            //background processing
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignSelectedCustomFieldsBackground, CancellationToken.None);
            };

            _departmentId = departmentId;
            _assignCustomField = true;
            await PrepareSelectedList(DeviceType.CustomFields);
            _assignCustomField = false;

            return true;
        }

        private async Task AssignSelectedCustomFieldsBackground()
        {
            // Reads _departmentId and _userId when the task runs, not when it was scheduled.
            await UpdateAssignedCustomFieldsBackground(_departmentId, _userId, true);
        }

        private async Task UnassignSelectedCustomFieldsBackground()
        {

            // Reads _departmentId and _userId when the task runs, just as the assign variant does.
            await UpdateAssignedCustomFieldsBackground(_departmentId, _userId, false);
        }

        /// <summary>
        /// Runs on its own DbContext and does nothing when the department no longer exists.
        /// Assigning adds a CardHolderDepartment row per item in the user's SelectedToTable rows,
        /// while unassigning deletes rows for the IDs in _selectedList. Either way the user's
        /// SelectedToTable rows are then deleted and one audit log is sent.
        /// </summary>
        private async Task UpdateAssignedCustomFieldsBackground(int departmentId, int userId, bool addorRemove)
        {
            using var db = CreateDbContext();

            var department = await db.Departments.FirstOrDefaultAsync(x => x.Id == departmentId);
            if (department != null)
            {
                //create the audit record
                _departmentAuditHelper.InitDepartmentAudit(department, userId);


                // Loaded for both branches but used only by the assign branch, since the unassign
                // branch iterates _selectedList.
                var selectedItems = await db.CustomMaps.Where(cmap => cmap.MapType == MappingType.SelectedToTable && cmap.PrimaryId == userId)
                                    .ToListAsync();
                if (addorRemove)
                {
                    var mapList = new List<int>();
                    foreach (var cmap in selectedItems)
                    {
                        db.CustomMaps.Add(new CustomMap
                        {
                            CreationTime = System.DateTime.Now,
                            TenantId = AbpSession.TenantId,
                            MapType = MappingType.CardHolderDepartment,
                            PrimaryId = departmentId,
                            ItemId = cmap.ItemId,
                        });
                        mapList.Add(cmap.ItemId);


                        var custom = await db.CustomFields.FirstOrDefaultAsync(x => x.Id == cmap.ItemId); 
                        if(custom != null)
                        {
                            // A detached copy with translated labels goes to the audit, because
                            // changing the tracked entity's labels would be written by the later
                            // SaveChangesAsync.
                            var customField = new CustomField() // to translate the resourceLabels
                            {
                                Id = custom.Id,
                                CustomType = custom.CustomType,
                                ResourceLabels = custom.ResourceLabels.IsNullOrEmpty() ? string.Empty : TranslateResourceLabels(custom.ResourceLabels),
                                TenantId = custom.TenantId
                            };

                            _departmentAuditHelper.AddCustomFieldsChangeLog(customField, true);
                        }

                        // Every 10 added rows, their in-progress entries are cleared and saved.
                        // With 23 items, saves happen after 10 and 20, and the remaining 3 rows
                        // are saved after the final delete.
                        if (mapList.Count == 10)
                        {
                            await ClearInProgessList(db, mapList);
                            mapList.Clear();

                            await db.SaveChangesAsync();
                        }
                    }
                }
                else
                {
                    //unassign, delete
                    foreach (var item in _selectedList)
                    {
                        // The interpolated SQL sends the mapping type, department and item as
                        // parameters. Each row is deleted immediately, not tracked.
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where MapType = {(int)MappingType.CardHolderDepartment} and PrimaryId = {departmentId} and ItemId = {item}");
                        await db.SaveChangesAsync();

                        var custom = await db.CustomFields.FirstOrDefaultAsync(x => x.Id == item);

                        if (custom != null)
                        {
                            var customField = new CustomField() // to translate the resourceLabels
                            {
                                Id = custom.Id,
                                CustomType = custom.CustomType,
                                ResourceLabels = custom.ResourceLabels.IsNullOrEmpty() ? string.Empty : TranslateResourceLabels(custom.ResourceLabels),
                                TenantId = custom.TenantId
                            };

                            _departmentAuditHelper.AddCustomFieldsChangeLog(customField, false);
                        }
                    }

                    // Clears in-progress state for the whole unassigned list in one call.
                    if (_selectedList.Count > 0)
                    {
                        await ClearInProgessList(db, _selectedList);

                        await db.SaveChangesAsync();
                    }
                }
                // Finally clear the table to release the locks
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.SelectedToTable}");
                // This save also writes any added assignment rows left over from a final batch
                // smaller than 10.
                await db.SaveChangesAsync();

                //create the audit record
                await _departmentAuditHelper.SendAuditLog();
            }
        }

        [AbpAuthorize("Pages.Administration.Departments.Edit")]
        public async Task CreateOrEditPhotoIdDesign(PhotoIdDesignDto input)
        {
            // Called only to confirm that the department exists; GetAsync throws otherwise.
            await _departmentRepository.GetAsync(input.DepartmentId);

            using MemoryStream ms = new();
            // The DTO is serialised to UTF-8 JSON, read back as a string, then passed through
            // EncodeTo64 and GetBase64Bytes to form the stored content.
            System.Text.Json.JsonSerializer.Serialize(ms, input);

            string str = System.Text.Encoding.UTF8.GetString(ms.ToArray());

            var base64Data = EncodeTo64(str);

            // Stays null when no design exists yet, which selects the Added event below.
            byte[] oldContent = null;
            var cardDesign = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == input.DepartmentId && x.BlobType == BlobType.Departments);
            if (cardDesign != null)
            {
                // Copied before Content is replaced, so the old bytes can be compared after
                // saving.
                oldContent = cardDesign.Content.Copy();
                cardDesign.Content = GetBase64Bytes(input.DepartmentId, base64Data, BlobType.Departments);
            }
            else
            {
                cardDesign = new BlobData
                {
                    RefId = input.DepartmentId,
                    BlobType = BlobType.Departments,
                    Content = GetBase64Bytes(input.DepartmentId, base64Data, BlobType.Departments)
                };
            }

            await _blobDataRepository.InsertOrUpdateAsync(cardDesign);

            var department = await _departmentRepository.FirstOrDefaultAsync(input.DepartmentId);
            _userId = (int)GetCurrentUser().Id;

            if(_regionsAppService == null)
            {
                // The region service is resolved from the IoC container on first use when it has
                // not been set already.
                _regionsAppService = Abp.Dependency.IocManager.Instance.Resolve<IWmsRegionsAppService>();
            }

            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            // The operator's region is attached to the design-card event raised below.
            _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
       

            // No earlier design raises Added, and changed or null content raises Modified.
            // Identical bytes raise no event.
            if(oldContent == null)
            {
                await RaiseDbActionEventAsync(DeviceType.Departments, DbActionType.Added, input.DepartmentId, $"{department.Name}'s {L("DesignCard")}", _operatorRegionId);
            }
            else if(cardDesign.Content == null || !cardDesign.Content.SequenceEqual(oldContent))
            {
                await RaiseDbActionEventAsync(DeviceType.Departments, DbActionType.Modified, input.DepartmentId, $"{department.Name}'s {L("DesignCard")}", _operatorRegionId);
            }
        }

        public async Task<PhotoIdDesignDto> GetPhotoIdDesignForEdit(int departmentId)
        {
            // GetAsync throws for an unknown department. With no stored design, the method returns
            // an empty design holding only DepartmentId.
            var department = await _departmentRepository.GetAsync(departmentId);

            var output = new PhotoIdDesignDto() { DepartmentId = departmentId };

            var response = await LoadBlobData(_blobDataRepository, departmentId, BlobType.Departments);
            if (!response.IsNullOrEmpty())
            {
                // Reverses the storage steps: the base64 text is decoded to JSON, then
                // deserialised into the design DTO.
                var jsonText = DecodeFrom64(response);
                output = System.Text.Json.JsonSerializer.Deserialize<PhotoIdDesignDto>(jsonText);

                // Card elements whose custom field is no longer assigned to the department get
                // CustomFieldId 0. For example, with {4,9} assigned, an element pointing at 7
                // becomes 0, while 4 stays.
                var customFields = await _customMapRepository.GetAll()
                    .Where(checkMap => checkMap.MapType == MappingType.CardHolderDepartment && checkMap.PrimaryId == departmentId)
                    .Select(checkMap => checkMap.ItemId)
                    .ToListAsync();

                if (!output.FrontCard.CardElements.IsNullOrEmpty())
                foreach (var elem in output.FrontCard.CardElements)
                {
                    if (!customFields.Contains(elem.CustomFieldId))
                    {
                         elem.CustomFieldId = 0;
                    }
                }

                if (!output.BackCard.CardElements.IsNullOrEmpty())
                foreach (var elem in output.BackCard.CardElements)
                {
                    if (!customFields.Contains(elem.CustomFieldId))
                    {
                         elem.CustomFieldId = 0;
                    }
                }
            }
            return output;
        }
    }
}
