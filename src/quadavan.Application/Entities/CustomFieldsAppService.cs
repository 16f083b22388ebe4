/*
 * Manages user-defined custom fields and which departments each one is assigned to. Each field
 * keeps its label keys as a JSON array in ResourceLabels. ProcessResourceLabelData builds those
 * keys from the typed label text and writes the text to the tenant's default language, and
 * GetLanguageText turns keys back into text when fields are read. Departments are linked to a
 * field through CustomMap rows of MappingType.UserCustomField, with PrimaryId holding the
 * department id and ItemId holding the field id. Batch delete, assign and unassign mark the user's
 * selection during the request. Handlers attached to the unit of work's Completed event then do
 * the work on a fresh DbContext, using the instance fields _customFieldId and _assignDepartment
 * set beforehand.
 */
using System;
using System.Text.Json;
using System.Linq;
using System.Linq.Dynamic.Core;
using quadavan.Entities.Dtos;
using Abp.Application.Services.Dto;
using quadavan.Entities.Common;
using Abp.Authorization;
using Abp.Domain.Repositories;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Abp.Linq.Extensions;
using Abp.Collections.Extensions;
using Abp.Domain.Uow;
using Abp.UI;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using Abp.Extensions;
using quadavan.Localization;
using quadavan.Localization.Dto;
using Abp.Localization;
using quadavan.Auditing;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Administration.CustomFields", "Pages.Administration.Departments", "Pages.CardHolders")]
    public partial class CustomFieldsAppService : quadavanOperationListAppServiceBase<DepartmentForViewDto>, ICustomFieldsAppService
    {
        private readonly IRepository<CustomField> _customFieldRepository;
        private readonly IRepository<Department> _departmentRepository;

        private readonly ILanguageAppService _languageAppService;
        private readonly IApplicationLanguageManager _applicationLanguageManager;
        /// <summary>
        /// Prefix added to every generated label key, so keys for user-defined labels can be told
        /// apart from the built-in localization keys they share a source with.
        /// </summary>
        private readonly string UserDefinedLabelPrefix = "UDL_";        
        /// <summary>
        /// One audit helper is shared by Update and the department assign and unassign background
        /// work. ProcessBatchDeleteBackgound creates its own helper for each deleted field instead.
        /// </summary>
        private CustomFieldAuditHelper _customFieldAuditHelper;
        private ILocalizationManager _localizationManager;
        private readonly IRepository<ApplicationLanguageText, long> _repositoryText;
        /// <summary>
        /// Field id captured by AssignSelectedItems or UnassignSelectedItems and read later by the
        /// background handlers, after the request method has returned.
        /// </summary>
        private int _customFieldId;
        /// <summary>
        /// True only while PrepareSelectedList runs for a department assign or unassign. It makes
        /// GetSelectedItemsQuery use the department repository, and it makes
        /// SetSelectedItemsInprogress skip the in-use check that applies to deletes.
        /// </summary>
        private bool _assignDepartment;
        public CustomFieldsAppService(IRepository<CustomField> customFieldRepository,
            IRepository<Department> departmentRepository,
            IListAppService listAppService,IUnitOfWorkManager  unitOfWorkManager,
            ILanguageAppService languageAppService,IApplicationLanguageManager applicationLanguageManager,
            ILocalizationManager localizationManager,IRepository<ApplicationLanguageText, long> repositoryText,
            IRepository<CustomMap> customMapRepository):base(listAppService,customMapRepository)
        {
            _customFieldRepository = customFieldRepository;
            _departmentRepository = departmentRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _languageAppService = languageAppService;
            _applicationLanguageManager = applicationLanguageManager;
            _localizationManager = localizationManager;
            _repositoryText = repositoryText;

            // The helper is built here once, so audit entries added by one operation accumulate
            // until SendAuditLog is called.
            _customFieldAuditHelper = new CustomFieldAuditHelper(localizationManager);
        }

        [AbpAuthorize("Pages.Administration.CustomFields")]
        public async Task<CustomFieldDto> GetCustomFieldForEdit(EntityDto input)
        {
            // A missing id returns null here rather than throwing, so the check below turns that
            // case into an ItemNotExist error.
            var customField = await _customFieldRepository.FirstOrDefaultAsync(input.Id);

            if (customField == null)
            {
                throw new UserFriendlyException((int)ErrorCode.ItemNotExist, $"Record {input.Id} does not exist");
            }
            var output = ObjectMapper.Map<CustomFieldDto>(customField);
            // The stored value is a JSON array of label keys, not display text. Each key is
            // translated into the current tenant's default-language text for the edit form.
            var resourceLabels = JsonSerializer.Deserialize<List<string>>(customField.ResourceLabels);
            output.DtoResourceLabels = new List<string>();
            resourceLabels.ForEach(x => output.DtoResourceLabels.Add(GetLanguageText(x)));
            return output;
        }

        private string GetLanguageText(string resLabel)
        {
            // Assumes the tenant has a default language, because its Name is used in the query
            // below.
            var defaultLang = _applicationLanguageManager.GetDefaultLanguageOrNull(AbpSession.TenantId);
            // The lookup matches on default language, the "quadavan" source, the current tenant
            // and the exact key. Whenever no tenant-specific text row exists, the key goes through
            // the normal localizer instead.
            var textValue =_repositoryText.FirstOrDefault(x=>x.LanguageName == defaultLang.Name && x.Source == "quadavan" && x.TenantId == AbpSession.TenantId && x.Key==resLabel); 
            return textValue != null?textValue.Value:this.L(resLabel);
        }
        public async Task<int> CreateOrEdit(CreateOrEditCustomFieldDto input)
        {
            // A null, zero or negative Id means a new record. Create writes the generated id back
            // into input.Id, so the Value read below is set on both paths.
            if (input.Id == null || input.Id <= 0)
            {
                await Create(input);
            }
            else
            {
                await Update(input);
            }
            return input.Id.Value;
        }

        [AbpAuthorize("Pages.Administration.CustomFields.Create")]
        protected virtual async Task Create(CreateOrEditCustomFieldDto input)
        {
            // At least one label is required. Individual blank labels are rejected later, inside
            // ProcessResourceLabelData.
            if (input.ResourceLabelTexts == null || input.ResourceLabelTexts.Count == 0)
            {
                throw new UserFriendlyException((int)ErrorCode.RequireData, this.L("RequiredResourceLabelMissing"));

            }
            var customField = ObjectMapper.Map<CustomField>(input);
            // The session tenant is set only when the session has one. Otherwise the value
            // produced by the mapper is kept.
            if (AbpSession.TenantId != null)
            {
                customField.TenantId = AbpSession.TenantId;
            }
            // Label texts are written to the language store before the field row is inserted, and
            // the JSON list of generated keys is stored on the field.
            customField.ResourceLabels = await ProcessResourceLabelData(input.ResourceLabelTexts);
            int insertedId =await _customFieldRepository.InsertAndGetIdAsync(customField);
            // When the field is created as a copy of another field, the new field inherits that
            // field's department assignments.
            if (input.CopyEntityId>0 && insertedId>0)
            {
                //copy mapping data from one field to the next
                var currentAssigned = await _customMapRepository.GetAll().Where(x => x.MapType == MappingType.UserCustomField && x.ItemId==input.CopyEntityId).ToListAsync();
                // For each department mapped to the source field, a UserCustomField map is
                // inserted with the same department as PrimaryId and the new field's id as ItemId.
                foreach (var cm in currentAssigned)
                {
                    var existingMap=currentAssigned.Find(delegate (CustomMap item) { return item.ItemId == insertedId && item.PrimaryId==item.PrimaryId;});
                    if (existingMap== null)
                    {
                        await _customMapRepository.InsertOrUpdateAsync(new CustomMap
                        {
                            CreationTime = DateTime.Now,
                            TenantId = AbpSession.TenantId,
                            MapType = MappingType.UserCustomField,
                            PrimaryId = cm.PrimaryId,
                            ItemId= insertedId
                        });
                    }
                }                
            }
            // The id is written back to the input so that CreateOrEdit can return it.
            input.Id = insertedId;

            // The action event records the field type followed by the labels as the user typed
            // them, serialized as JSON.
            await RaiseDbActionEventAsync(DeviceType.CustomField, DbActionType.Added, (int)input.Id, 
                $"{input.CustomType} {JsonSerializer.Serialize(input.ResourceLabelTexts)}");
        }
        /// <summary>
        /// resource labels are saved into language files
        /// when user change the label for visible language, this should be updated in file too.
        /// </summary>
        /// <param name="resourceLabelDatas"></param>
        /// <returns></returns>
        private async Task<string> ProcessResourceLabelData(IList<string> resourceLabelDatas)
        {
            // Keys are collected in the same order as the input texts, so a key's index matches
            // its text's index.
            List<string> listOfResourceLabels = new List<string>();
            foreach (string label in resourceLabelDatas)
            {
                // Any blank or whitespace-only label fails the whole call.
                if (string.IsNullOrWhiteSpace(label))
                {
                    throw new UserFriendlyException((int)ErrorCode.RequireData, this.L("ResourceLabelCannotBeEmptied"));
                }
                // Key generation example: "Blood Type" becomes "Blood_Type", then
                // "UDL_Blood_Type". The text value written for it stays "Blood Type". A label
                // already starting with "UDL_" keeps its key unchanged apart from the underscore
                // replacement.
                string processedLabel = label.Replace(' ', '_');
                if (!processedLabel.StartsWith(UserDefinedLabelPrefix))
                {
                    processedLabel = UserDefinedLabelPrefix + processedLabel;
                }
                listOfResourceLabels.Add(processedLabel);
                // The text is written only for the tenant's default language, under the "quadavan"
                // source that GetLanguageText reads from.
                var defaultLang = _applicationLanguageManager.GetDefaultLanguageOrNull(AbpSession.TenantId);
                await  _languageAppService.UpdateLanguageText(new UpdateLanguageTextInput { 
                    Key = processedLabel, Value = label, SourceName = "quadavan", LanguageName = defaultLang.Name});
            }
            // The returned JSON array of keys is what gets stored in CustomField.ResourceLabels.
            return (JsonSerializer.Serialize<List<string>>(listOfResourceLabels));
        }
        private async Task DeleteResourceLabelsAsync(CustomField customField, CreateOrEditCustomFieldDto input)
        {            
            // Compares the field's stored keys with the keys generated from the edited texts. Any
            // key that is no longer used by this field has its text removed, but only when no
            // other field still refers to it.
            IList<string> oldLabels = JsonSerializer.Deserialize<IList<string>>(customField.ResourceLabels);
            // The new keys are produced by the same generation rules, so an unchanged label yields
            // an identical key and is kept.
            IList<string> newLabels = JsonSerializer.Deserialize<IList<string>>(await ProcessResourceLabelData(input.ResourceLabelTexts));
            foreach (string oldLabel in oldLabels)
            {
                if (!(newLabels.Contains(oldLabel)))
                {
                    // Check if oldLabel exists in any other CustomField
                    string matchingText = "\"" + oldLabel + "\"";

                    // Labels typed identically on two fields share one key, so a text row is
                    // deleted only when no other field's JSON still contains that key.
                    bool idExistsElsewhere = await _customFieldRepository.FirstOrDefaultAsync(x => x.Id != customField.Id && x.ResourceLabels.Contains((matchingText))) != null;                   
                    if (!idExistsElsewhere)
                    {
                    // The delete filters on key and tenant only, so rows for that key in every
                    // language of the tenant are removed.
                    await _repositoryText.DeleteAsync(x => x.Key == oldLabel && x.TenantId == AbpSession.TenantId);
                    }
                }
            }
        }

        /// <summary>
        /// Used when a whole field is deleted. Every key of the field is a candidate for removal,
        /// subject to the same check for use by other fields.
        /// </summary>
        private async Task DeleteResourceLabelsAsync(CustomField customField)
        {
            IList<string> oldLabels = JsonSerializer.Deserialize<IList<string>>(customField.ResourceLabels);
            foreach (string label in oldLabels)
            {
                    // Quoted in the same way as in the overload above, so that only whole JSON
                    // elements match.
                    string matchingText = "\"" + label + "\"";
                    bool idExistsElsewhere = 
                    await _customFieldRepository.FirstOrDefaultAsync(x => x.Id != customField.Id && x.ResourceLabels.Contains((matchingText))) != null;

                    if (!idExistsElsewhere)
                    {
                        await _repositoryText.DeleteAsync(x => x.Key == label && x.TenantId == AbpSession.TenantId);
                    }
            }
        }

        /// <summary>
        /// from resource labels to their language texts
        /// </summary>
        /// <param name="resourceLabels"></param>
        /// <returns></returns>
        private string TranslateResourceLabels(string resourceLabels)
        {
           // The input is the stored JSON array of keys, and the output is a JSON array of their
           // translated texts in the same order.
           var labelIds= JsonSerializer.Deserialize<IList<string>>(resourceLabels);
           var translatedText=new List<string>();
            foreach (var labelId in labelIds)
            {                
                var text = GetLanguageText(labelId);
                translatedText.Add(text);
            }
            return JsonSerializer.Serialize(translatedText);
        }

        [AbpAuthorize("Pages.Administration.CustomFields.Edit")]
        protected virtual async Task Update(CreateOrEditCustomFieldDto input)
        {
            if (input.ResourceLabelTexts == null || input.ResourceLabelTexts.Count == 0)
            {
                throw new UserFriendlyException((int)ErrorCode.RequireData, this.L("RequiredResourceLabelMissing"));

            }
            // The tracked entity is loaded before any change, so the audit helper can compare the
            // old state with the incoming DTO.
            var customField = await _customFieldRepository.FirstOrDefaultAsync((int)input.Id);
            if (customField != null)
            {
               // Audit initialization must happen before the mapper overwrites customField a few
               // lines later.
               _customFieldAuditHelper.InitCustomFieldAudit(input, customField,
                    userId: (int)AbpSession.UserId, DbActionType.Modified);

                // The audit snapshot holds translated label texts instead of keys, so the change
                // log compares text with text rather than keys with the user's input.
                var updatedCustomField = new CustomField { Id = input.Id.Value, CustomType = customField.CustomType, TenantId= customField.TenantId,
                    ResourceLabels = TranslateResourceLabels(customField.ResourceLabels) }; // translate resourcelabel before update
                _customFieldAuditHelper.AddCustomFieldResourceLabelsChangeLog(input, updatedCustomField);

               // The audit log is sent before the labels and the entity are changed.
               await _customFieldAuditHelper.SendAuditLog();

                // Texts of labels removed by this edit are deleted before the entity's label list
                // is replaced.
                await DeleteResourceLabelsAsync(customField, input);

                // The DTO is mapped onto the tracked entity, and its ResourceLabels is then
                // rebuilt from the submitted texts. The changes are persisted when the ABP unit of
                // work completes.
                ObjectMapper.Map(input, customField);
                customField.ResourceLabels= await ProcessResourceLabelData(input.ResourceLabelTexts);
            }
            else
            {
                throw new UserFriendlyException((int)ErrorCode.ItemNotExist, this.L("RecordDoesNotExist"));
            }
        }

        [AbpAuthorize("Pages.Administration.CustomFields.Delete")]
        public async Task Delete(EntityDto input)
        {
            // A field that is assigned to any department cannot be deleted. This check runs
            // outside the try block, so it keeps its own CantDeleteInUseRecord code.
            var existingMap =await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.UserCustomField && x.ItemId == input.Id);
            if (existingMap != null)
            {
                throw new UserFriendlyException((int)ErrorCode.CantDeleteInUseRecord, this.L("CannotDeleteInUseRecord"));
            }
            try
            {
                // A missing id is silently ignored: nothing is deleted and no event is raised.
                var customField = await _customFieldRepository.FirstOrDefaultAsync(input.Id);
                if (customField != null)
                {
                    await _customFieldRepository.DeleteAsync(input.Id);
                    // This runs after the field's own row is deleted. The overload skips the
                    // field's own id anyway, so it only finds references from other fields.
                    await DeleteResourceLabelsAsync(customField);
                    // ExecuteDeleteAsync sends its delete straight to the database instead of
                    // waiting for the unit of work.
                    await _customMapRepository.GetAll().Where(x => x.MapType == MappingType.UserCustomField && x.ItemId == customField.Id).ExecuteDeleteAsync();
                    await RaiseDbActionEventAsync(DeviceType.CustomField, DbActionType.Deleted, input.Id,
                    $"{customField.CustomType} {TranslateResourceLabels(customField.ResourceLabels)}");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above becomes a ProcessFailed error, with the
                // underlying exception message added to the localized text.
                throw new UserFriendlyException((int)ErrorCode.ProcessFailed,this.L("FailedToDeleteRecord") + ":" + ex.Message);
            }
        }

        private async Task<IQueryable<CustomFieldDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            // When a filter is given, the base class returns the ids of matching records. The
            // query below keeps only those ids rather than filtering on columns itself.
            var listMatchedText =await GetListMatchText(input.Filter);
            var customFields = _customFieldRepository.GetAll();
            var userId = (int)AbpSession.UserId;
            var allSelected = await _listAppService.IsAllSelected(userId,DeviceType.CustomField);
            // TranslatedResText temporarily carries the raw JSON of keys, because translation
            // cannot run inside the database query. GetAll replaces it after paging.
            var filteredCustomFields = customFields
                .Select(customField => new CustomFieldDto
                {
                    Id = customField.Id,
                    CustomType = customField.CustomType,
                    TranslatedResText = customField.ResourceLabels,
                    Selected = allSelected ? !(input.SelectionList.Contains(customField.Id)) : (input.SelectionList.Contains(customField.Id))
                })
                .WhereIf(
                   !string.IsNullOrWhiteSpace(input.Filter),
                   noty => listMatchedText.Contains(noty.Id)
                );

            return filteredCustomFields;

        }
        public async Task<PagedResultDto<CustomFieldDto>> GetAll(GetAllWmsCommonsInput input)
        {

            var filteredCustomFields = await GetAllQuery(input);

            // With no sort given, rows sort by CustomType ascending. A requested "resourceLabels"
            // sort is rewritten to "typeText" before dynamic LINQ parses the string.
            var output = await filteredCustomFields
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CustomType asc" : input.Sorting.Replace("resourceLabels","typeText"))
                    .PageBy(input)
                    .ToListAsync();

             _applicationLanguageManager.GetDefaultLanguageOrNull(AbpSession.TenantId);
            await _repositoryText.GetAllListAsync();            
            // Translation runs only on the current page. For example,
            // ["UDL_Blood_Type","UDL_Shirt"] becomes DtoResourceLabels of "Blood Type" and
            // "Shirt", and a TranslatedResText of "Blood Type, Shirt".
            foreach (var o in output)
            {
                o.DtoResourceLabels = JsonSerializer.Deserialize<IList<string>>(o.TranslatedResText);
                var trans = new List<string>();
                foreach (var o2 in o.DtoResourceLabels)
                {
                    var tr=GetLanguageText(o2);
                    trans.Add(tr);
                }
                o.DtoResourceLabels = trans;
                o.TranslatedResText = string.Join(", ",trans.ToArray());
            }
            // The total count comes from the unpaged, filtered query, so it covers every match and
            // not just this page.
            return new PagedResultDto<CustomFieldDto>(await filteredCustomFields.CountAsync(),output);

        }
        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // The second argument tells the base selection logic whether a text filter is active.
            return await UpdateSelectAll(input,!string.IsNullOrWhiteSpace(input.Filter));
        }
        protected override async Task<int> GetAllQueryCount<T>(T filterParam)
        {
            // Counts every custom field, with no filter and no sorting.
            var filteredCustomFields = await GetAllQuery(new GetAllWmsCommonsInput());
            return await filteredCustomFields.CountAsync();
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetAllWmsCommonsInput;
            // The cast assumes the caller passes GetAllWmsCommonsInput. Sorting is applied as
            // given here, without the "resourceLabels" rewrite that GetAll uses.
            var filteredCustomFields = (await GetAllQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CustomType asc" : input.Sorting);
            //For select all, return entire records, not just the page size
            var output = await filteredCustomFields.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync();                        
            // At most 5000 ids are returned, taken from the start of the sorted query.
            return output.Select(x => x.Id).ToList();
        }
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            // The checkDeviceType argument is not used. The repository is chosen by
            // _assignDepartment instead, so the selection resolves to department ids during assign
            // and unassign and to custom field ids otherwise.
            return _assignDepartment ? base.GetSelectedItemsQuery(_departmentRepository) : base.GetSelectedItemsQuery(_customFieldRepository);
        }
        public async Task DeleteSelectedItems()
        {
            // The handler is attached before the selection is prepared. The deletion therefore
            // starts only once the unit of work has completed and the selection rows have been
            // committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
            };
            await PrepareSelectedList(DeviceType.CustomField);
        }
        protected override async Task SetSelectedItemsInprogress()
        {
            // This in-use check runs only for deletes. Assign and unassign set _assignDepartment
            // and skip it.
            if (!_assignDepartment)
            { //cannot delete records that has been assigned dept for users
                // The query joins departments to their UserCustomField maps. It is true if any
                // selected custom field id appears as ItemId on a map belonging to some
                // department.
                var idExists = _departmentRepository.GetAll()
                                            .Join(_customMapRepository.GetAll(), dept => new { PrimaryId = dept.Id, MapType = MappingType.UserCustomField }, 
                                            checkMap => new { checkMap.PrimaryId, checkMap.MapType }, (dept, checkMap) => new { dept, checkMap })
                                            .Where(x => _selectedList.Contains(x.checkMap.ItemId))
                                            .Select(x => x.dept.Id).Any();
                if (idExists)
                {
                    throw new UserFriendlyException((int)ErrorCode.CantDeleteInUseRecord, L("CannotDeleteInUseRecord"));
                }
            }
            await base.SetSelectedItemsInprogress();
        }
        private async Task ProcessBatchDeleteBackgound()
        {
            // A new DbContext is needed because this runs after the request's unit of work has
            // completed.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The user's selection is stored as CustomMap rows of type Selected, with the user
                // id in PrimaryId and the chosen field id in ItemId.
                var selectedList = await db.CustomMaps.Where(x => x.MapType == MappingType.Selected && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();
                foreach (var id in selectedList)
                {
                    var cf = await db.CustomFields.FirstOrDefaultAsync(x => x.Id == id);
                    if (cf != null)
                    {
                        // Removal is only tracked here. It reaches the database at the
                        // SaveChangesAsync at the end of the method.
                        db.CustomFields.Remove(cf);
                        // A fresh audit helper per field keeps each deleted field's audit entries
                        // separate, so they are sent one field at a time.
                        var customFieldAuditHelper = new CustomFieldAuditHelper(_localizationManager);
                        customFieldAuditHelper.InitCustomFieldAudit(null, cf,
                              userId: _userId, DbActionType.Deleted);
                        await customFieldAuditHelper.SendAuditLog();
                    }
                    // Ids are added even when the field no longer exists, so their in-progress
                    // marks are still cleared. This happens in batches of 10.
                    mapList.Add(id);
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                    }
                }
                // This final call carries no id list and covers whatever the batches of 10 did not
                // clear.
                await ClearInProgessList(db);
                await db.SaveChangesAsync();
            }
        }
        public List<CustomFieldDto> ConvertToCustomFieldDto(List<Tuple<CustomField,bool>> assigned)
        {
            var output = new List<CustomFieldDto>();
            foreach (var item in assigned)
            {
                // Item2 of each tuple supplies the Selected flag. The stored JSON keys are
                // deserialized and then translated below.
                var dto = (new CustomFieldDto{Id=item.Item1.Id, CustomType = item.Item1.CustomType, 
                    DtoResourceLabels = JsonSerializer.Deserialize<IList<string>>(item.Item1.ResourceLabels), 
                    Selected = item.Item2
                });
                var labels = new List<string>();
                foreach (var label in dto.DtoResourceLabels)
                {
                    labels.Add(GetLanguageText(label));
                }
                dto.DtoResourceLabels = labels;
                // The translated texts are also joined with ", " into a single display string.
                dto.TranslatedResText = string.Join(", ", labels.ToArray());
                output.Add(dto);
            }
            return output;
        }
        private async Task<IQueryable<DepartmentForViewDto>> GetAllCustomFieldsAssignedQuery(ListCommonInput input)
        {
            var userId = (int)AbpSession.UserId;
            int customFieldId = (int)input.RecordId;
            var listMatchedText = await GetTextMatchIdList(input.Filter);
            // The selection is read with the user id as owner, for the list type given in
            // input.DeviceType.
            var selectedList = _listAppService.GetSelectedIds(userId, input.DeviceType); //userid is used as primaryId
            bool allSelected = await _listAppService.IsAllSelected(userId, input.DeviceType);

            var departments = _departmentRepository.GetAll();
            var cmaps = _customMapRepository.GetAll();
            // The join keeps only departments that have a UserCustomField map pointing at the
            // field named by input.RecordId.
            var filteredDepartments = departments.Join(cmaps,
                    dept => new { PrimaryId = dept.Id, MapType = MappingType.UserCustomField },
                    checkMap => new { checkMap.PrimaryId, checkMap.MapType },
                                          (dept, checkMap) => new { dept, checkMap })
                                                    .Where(x => x.checkMap.ItemId == input.RecordId)
                      .Select(x => new DepartmentForViewDto
                      {
                          Id = x.dept.Id,
                          Name = x.dept.Name,
                          Selected = (allSelected == !selectedList.Contains(x.dept.Id))
                      })
                      .WhereIf(
                           !string.IsNullOrWhiteSpace(input.Filter),
                           noty => listMatchedText.Contains(noty.Id)
                        );
            return filteredDepartments;
        }
        [HttpPost]
        public async Task InitialiseList(InitListDto initListDto)
        {

            // Only department lists are supported. Any other device type throws
            // NotSupportedException.
            if (initListDto.DeviceType == DeviceType.Department)
            {
                await _listAppService.InitialiseAssignedList(initListDto);
                // The initialised list is saved first so that the selection update below works on
                // committed rows.
                await CurrentUnitOfWork.SaveChangesAsync();
                // Every department already assigned to the field is pre-checked, so the assigned
                // list opens with all its current members selected.
                var idExists = await _departmentRepository.GetAll()
                                            .Join(_customMapRepository.GetAll(), cust => new { PrimaryId = cust.Id, MapType = MappingType.UserCustomField },
                                            checkMap => new { checkMap.PrimaryId, checkMap.MapType }, (cust, checkMap) => new { cust, checkMap })
                                            .Where(x => x.checkMap.ItemId == initListDto.RecordId)
                                            .Select(x => new ListItem { Id = x.cust.Id, Checked = true }).ToListAsync();

                var item = new ListSelectionDto()
                {
                    ListItems = idExists
                };
                await _listAppService.UpdateSelection(item);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        private async Task<IQueryable<DepartmentForViewDto>> GetAllCustomFieldsUnassignedQuery(ListCommonInput input)
        {

            var listMatchedText = await GetTextMatchIdList(input.Filter);

            // ToList runs this query immediately. The resulting id list is then used inside the
            // department query below.
            var assigned = _customMapRepository.GetAll().Where(x => x.MapType == MappingType.UserCustomField && x.ItemId == input.RecordId).Select(x=> x.PrimaryId).ToList();
            var selectedList = _listAppService.GetSelectedIds((int)AbpSession.UserId, input.DeviceType); //userid is used as primaryId

            // Departments already assigned to the field and departments in the user's current
            // selection are both left out of the unassigned list.
            var departments = _departmentRepository.GetAll().Where(x=> !(assigned.Contains(x.Id)) && !(selectedList.Contains(x.Id)));
            var filteredDepartments = departments.Select(x => new DepartmentForViewDto
                      {
                          Id = x.Id,
                          Name = x.Name
                      }).WhereIf(
                           !string.IsNullOrWhiteSpace(input.Filter),
                           noty => listMatchedText.Contains(noty.Id)
                        );
            return filteredDepartments;
        }

        protected override async Task<PagedResultDto<DepartmentForViewDto>> GetAssignedList(ListCommonInput input)
        {
            var output = await GetAllCustomFieldsAssignedQuery(input);
            // Paging, sorting and the result shape for both lists are left to the base class's
            // ProcessResponseAsync.
            return await ProcessResponseAsync<DepartmentForViewDto>(input,output);
        }

        protected override async Task<PagedResultDto<DepartmentForViewDto>> GetUnassignedList(ListCommonInput input)
        {
            var output = await GetAllCustomFieldsUnassignedQuery(input);
            return await ProcessResponseAsync<DepartmentForViewDto>(input, output); 
        }

        protected override async Task<bool> AssignSelectedItems(int customFieldId, DeviceType a)
        {
            // The background assignment is queued to run when the unit of work completes, after
            // the selection prepared below has been committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignSelectedDepartmentsBackground, CancellationToken.None);
            };
            _customFieldId = customFieldId;
            // The flag is set only around PrepareSelectedList, so that selection ids are resolved
            // against departments. It is reset right after.
            _assignDepartment = true;
            await PrepareSelectedList(DeviceType.Department);
            _assignDepartment = false;
            return true;
        }
        protected override async Task<bool> UnassignSelectedItems(int customFieldId, DeviceType a)
        {
            // This mirrors AssignSelectedItems, except that the queued work removes the
            // assignments instead of adding them.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignSelectedDepartmentsBackground, CancellationToken.None);
            };
            _customFieldId = customFieldId;
            _assignDepartment = true;
            await PrepareSelectedList(DeviceType.Department);
            _assignDepartment = false;
            return true;
        }
        private async Task AssignSelectedDepartmentsBackground()
        {
            // The field id and user id are read when the handler runs, not when it is queued.
            await UpdateAssignedDepartmentsBackground(_customFieldId, _userId, true);
        }
        private async Task UnassignSelectedDepartmentsBackground()
        {
            await UpdateAssignedDepartmentsBackground(_customFieldId, _userId, false);
        }
        private async Task UpdateAssignedDepartmentsBackground(int customFieldId, int userId, bool addorRemove)
        {
            // A fresh context is used because the request's unit of work has completed by the time
            // this runs.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var customField = await db.CustomFields.FirstOrDefaultAsync(x => x.Id == customFieldId);
                if (customField != null)
                {
                    // Audit entries for each department added or removed are collected into the
                    // shared helper and sent once at the end.
                    _customFieldAuditHelper.InitCustomFieldAudit(null, customField,
                      userId: userId, DbActionType.Modified);

                    // The selection rows hold department ids in ItemId, owned by the user id in
                    // PrimaryId.
                    var listToProcess = await db.CustomMaps.
                        Where(cmap => cmap.MapType == MappingType.Selected && cmap.PrimaryId == userId).ToListAsync();

                    if (addorRemove)
                    {
                        var mapList = new List<int>();
                        foreach (var cmap in listToProcess)
                        {
                            // Each selected department gets a UserCustomField map, with the
                            // department id as PrimaryId and the field id as ItemId.
                            db.CustomMaps.Add(new CustomMap
                            {
                                CreationTime = DateTime.Now,
                                TenantId = AbpSession.TenantId,
                                MapType = MappingType.UserCustomField,
                                PrimaryId = cmap.ItemId,
                                ItemId = customFieldId
                            });
                            mapList.Add(cmap.ItemId);
                            var department = db.Departments.FirstOrDefault(x => x.Id == cmap.ItemId);
                            if (department != null)
                            {
                                var updatedCustomField = new Department { Id = department.Id, Name = department.Name,
                                    TenantId = department.TenantId, ReadOnly = department.ReadOnly, CardHolders = department.CardHolders};
                                _customFieldAuditHelper.AddDepartmentsChangeLog(updatedCustomField, true);
                            }
                            // Every 10 departments, in-progress marks are cleared and changes
                            // saved. For example, with 25 departments, saves happen at 10 and 20,
                            // and the last 5 maps are committed by the SaveChangesAsync near the
                            // end of the method.
                            if (mapList.Count == 10)
                            {
                                await base.ClearInProgessList(db, mapList);
                                mapList.Clear();
                                await db.SaveChangesAsync();
                            }
                        }
                    }
                    else
                    { //unassign departments
                        // Unassignment works through _selectedList, which the base class fills
                        // during PrepareSelectedList, rather than through the selection rows read
                        // above.
                        foreach (var item in _selectedList)
                        {
                            // Raw SQL removes the one map linking this department to this field.
                            // The interpolated values are sent as parameters.
                            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where MapType = {(int)MappingType.UserCustomField} and PrimaryId = {item} and ItemId = {customFieldId}");
                            await db.SaveChangesAsync();
                            var department = db.Departments.FirstOrDefault(x => x.Id == item);
                            if (department != null)
                            {
                                var updatedCustomField = new Department
                                {
                                    Id = department.Id,
                                    Name = department.Name,
                                    TenantId = department.TenantId,
                                    ReadOnly = department.ReadOnly,
                                    CardHolders = department.CardHolders
                                };
                            _customFieldAuditHelper.AddDepartmentsChangeLog(updatedCustomField, false);
                            }
                        }
                        // With an empty selection there are no marks to clear, so the call is
                        // skipped and nothing is reported.
                        if (_selectedList.Count>0)
                        { //allows clear all to clear silently
                            await ClearInProgessList(db, _selectedList);
                            await db.SaveChangesAsync();
                        }
                    }
                    // Finally, all of the user's Selected rows are removed and any pending map
                    // inserts are saved, and then the collected audit log is sent.
                    await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.Selected}");
                    await db.SaveChangesAsync();
                    await _customFieldAuditHelper.SendAuditLog();
                }               
            }
        }
    }
}
