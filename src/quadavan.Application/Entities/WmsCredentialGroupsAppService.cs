/*
 * Manages credential groups and custom card formats. Credential groups are listed with paging,
 * sorting and localized type text, created or edited with BitLength filled from a card-format
 * lookup on their Technology, and deleted one at a time or in bulk. A group cannot be deleted
 * while it is read-only, referenced by a DefaultDeviceCredentialGroup custom map, or used by any
 * credential. Bulk deletion has two phases: DeleteSelectedItems hooks the current unit of work's
 * Completed event and then prepares the selection. After that unit of work completes,
 * ProcessBatchDeleteBackgound removes the groups in the user's CredentialGroupAccess maps on its
 * own DbContext. Custom card formats are Device rows of type CustomCardFormat under the tenant's
 * SoftwareHouse device, with their definition stored as JSON in Identity.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using quadavan.Services;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public partial class WmsCredentialGroupsAppService : quadavanCommonListAppServiceBase, IWmsCredGroupsAppService
    {
        /// <summary>
        /// Used only by the assigned-list and credential bulk-delete pass-throughs at the end of
        /// the class.
        /// </summary>
        private readonly IWmsCredentialsAppService _wmsCredentialsAppService;
        private readonly IRepository<CredentialGroup> _credGroupRepository;
        private readonly IRepository<WmsCredential> _credentialRepository;

        /// <summary>
        /// listAppService and customMapRepository go to the base constructor; credTypeRepository
        /// becomes _credGroupRepository, and deviceRepository and unitOfWorkManager are kept for
        /// the custom-format and bulk-delete methods.
        /// </summary>
        public WmsCredentialGroupsAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager, IWmsCredentialsAppService wmsCredentialsAppService, IRepository<CredentialGroup> credTypeRepository, IRepository<WmsCredential> credentialRepository, IRepository<Device> deviceRepository, IRepository<CustomMap> customMapRepository) : base(listAppService, customMapRepository)
        {
            _wmsCredentialsAppService = wmsCredentialsAppService;
            _credGroupRepository = credTypeRepository;
            _credentialRepository = credentialRepository;
            _deviceRepository = deviceRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Builds the filtered query with GetAllQuery, then sorts, pages and localizes it;
        /// includePinOnly is the only difference between GetAll and GetAllIncludePinOnly.
        /// </summary>
        private async Task<PagedResultDto<CredGroupForViewDto>> GetAllInternal(GetAllWmsCommonsInput input, bool includePinOnly)
        {
            var credentialGroup = await GetAllQuery(input, includePinOnly);

            // Sorting is a dynamic LINQ string defaulting to "name asc"; with SkipCount 20 and
            // MaxResultCount 10, rows 21 to 30 of the sorted result are returned.
            var pagedAndFiltered = credentialGroup
                .OrderBy(input.Sorting.IsNullOrEmpty() ? "name asc" : input.Sorting)
                .PageBy(input);

            // Counted on the unpaged query, so totalCount is every match rather than the size of
            // the current page.
            var totalCount = await credentialGroup.CountAsync();

            var credTypeList = await pagedAndFiltered.ToListAsync();

            foreach (var c in credTypeList)
            {
                // Uses the string form of Type as the localization key.
                c.TypeText = L($"{c.Type}");
            }

            return new PagedResultDto<CredGroupForViewDto>(
                totalCount,
                credTypeList
            );
        }

        public async Task<PagedResultDto<CredGroupForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            return await GetAllInternal(input, false);
        }

        public async Task<PagedResultDto<CredGroupForViewDto>> GetAllIncludePinOnly(GetAllWmsCommonsInput input)
        {
            return await GetAllInternal(input, true);
        }

        /// <summary>
        /// The handler is registered before PrepareSelectedList runs, so the background delete
        /// starts only once the current unit of work has completed.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };

            await PrepareSelectedList(DeviceType.CredentialGroup);
        }

        protected override async Task SetSelectedItemsInprogress()
        {
            // Three checks run in order over the whole selection: read-only groups, groups set as
            // a device default, then groups holding credentials; the first match throws before the
            // base marks anything in progress.
            var readonlyNotAllowed = await _credGroupRepository.FirstOrDefaultAsync(x => _selectedList.Contains(x.Id) && x.ReadOnly == true);
            if (readonlyNotAllowed != null)
            {
                throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteSystemDefaultRecord"));
            }

            var inUse = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MapType.DefaultDeviceCredentialGroup && _selectedList.Contains(x.ItemId));
            if (inUse != null)
            {
                throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteInUseRecord"));
            }

            var inUseOnDevice = await _credentialRepository.FirstOrDefaultAsync(x => _selectedList.Contains(x.CredentialGroupId));
            if (inUseOnDevice != null)
            {
                throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteInUseRecord"));
            }

            await base.SetSelectedItemsInprogress();
        }

        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // The second argument is true only when the filter contains non-whitespace text.
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        protected async override Task<int> GetAllQueryCount<T>(T filterParam)
        {
            // Ignores filterParam and counts the query built from a fresh default input with
            // includePinOnly false.
            return await (await GetAllQuery(new GetAllWmsCommonsInput(), false)).CountAsync();
        }

        /// <summary>
        /// filterParam must be a GetAllWmsCommonsInput, since input.Sorting is read right after the
        /// cast; the result is the Ids of at most the first 5000 rows in the requested order.
        /// </summary>
        protected async override Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetAllWmsCommonsInput;
            return (await (await GetAllQuery(input, false))
                .OrderBy(input.Sorting.IsNullOrEmpty() ? "name asc" : input.Sorting)
                .PageBy(new PagedResultRequestDto { SkipCount = 0, MaxResultCount = 5000 })
                .ToListAsync())
                .Select(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Opens its own context because it runs after the request's unit of work has completed.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (quadavanDbContext context = quadavanServiceDbContext.CreateDbContext())
            {
                // The groups to delete are the ItemIds of this user's CredentialGroupAccess maps.
                var mapIds = (await (context.CustomMaps.Where(x => x.MapType == MapType.CredentialGroupAccess && x.PrimaryId == _userId).Select(x => x.ItemId)).ToListAsync());
                var idList = new List<int>();
                var credTypes = new List<CredentialGroup>();
                foreach (int id in mapIds)
                {
                    // An id whose group no longer exists is still added to idList, so it is passed
                    // to ClearInProgessList like the rest.
                    var credType = await context.CredentialGroups.FirstOrDefaultAsync(x => x.Id == id);
                    if (credType != null)
                    {
                        context.CredentialGroups.Remove(credType);
                        credTypes.Add(credType);
                    }
                    idList.Add(id);
                    // ClearInProgessList is called on every tenth id, so 25 ids give calls after
                    // the 10th and 20th, then the final call passes null instead of the last five.
                    if (idList.Count == 10)
                    {
                        await ClearInProgessList(context, idList);
                        idList.Clear();
                    }

                }

                //Final batch update
                await ClearInProgessList(context, null);
                //save to audit manager
                foreach (var type in credTypes)
                {
                    // Built the same way as in Update, with parent 0 and the group id.
                    var sysUid = UidHelper.BuildDeviceUid(DeviceType.CredentialGroup, 0, type.Id);
                    // _umsAuditInfo is overwritten for each group and sent right away, giving one
                    // Deleted audit entry per removed group.
                    _umsAuditInfo = new UmsAuditInfo
                    {
                        OperatorId = _userId,
                        DeviceName = type.Name,
                        EventUid = sysUid,
                        DeviceType = DeviceType.CredentialGroup,
                        DbActionType = DbActionType.Deleted,
                        ChangeLogs = new List<ChangeLog>()
                    };
                    await SendAuditLog();
                }

                // The removals are written only here, after every batch and audit entry; an
                // exception earlier leaves all groups in place.
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Needs only the base Pages_CredentialGroups permission; create, edit and delete each have
        /// their own.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CredentialGroups)]
        public async Task<CreateOrEditCredGroupDto> GetCredentialGroupForEdit(EntityDto input)
        {
            var credType = await _credGroupRepository.FirstOrDefaultAsync(input.Id);
            return ObjectMapper.Map<CreateOrEditCredGroupDto>(credType);
        }

        public async Task<int> CreateOrEdit(CreateOrEditCredGroupDto input)
        {
            // A null or non-positive Id means create; Create writes the new key back to input.Id,
            // so the Value read on return is set either way (Id 0 goes through Create and returns
            // the inserted id).
            if (input.Id != null && input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            return input.Id.Value;
        }

        private async Task UpdateBitLengthAsync(CredentialGroup credentialGroup)
        {
            // The lookup is keyed by the group's Technology; a null or empty reply leaves
            // BitLength unchanged.
            var credBitLength = await DataServiceClient.GetCardFormatSupport(credentialGroup.Technology);
            if (!string.IsNullOrEmpty(credBitLength))
            {
                // A JSON literal null deserializes to null, which also leaves BitLength unchanged.
                var supportFormat = JsonSerializer.Deserialize<SupportFormat>(credBitLength);
                if (supportFormat != null)
                {
                    credentialGroup.BitLength = supportFormat.Bits;
                }
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CredentialGroups_Create)]
        protected virtual async Task Create(CreateOrEditCredGroupDto input)
        {
            var credType = ObjectMapper.Map<CredentialGroup>(input);

            // TenantId is copied only when the session belongs to a tenant.
            if (AbpSession.TenantId != null)
            {
                credType.TenantId = AbpSession.TenantId;
            }

            // BitLength must be set before the insert so the stored row carries it.
            await UpdateBitLengthAsync(credType);

            int typeId = await _credGroupRepository.InsertAndGetIdAsync(credType);
            input.Id = typeId;

            // Raised only after the insert, so the event carries the generated id.
            await RaiseDbActionEventAsync(DeviceType.CredentialGroup, DbActionType.Added, input.Id.Value, input.Name);
        }

        [AbpAuthorize(AppPermissions.Pages_CredentialGroups_Edit)]
        protected virtual async Task Update(CreateOrEditCredGroupDto input)
        {
            // The stored values are read before ObjectMapper overwrites them, so the change logs
            // can hold both old and new values.
            var credType = await _credGroupRepository.FirstOrDefaultAsync(input.Id.Value);

            //Adding audit log
            var sysUid = UidHelper.BuildDeviceUid(DeviceType.CredentialGroup, 0, input.Id.Value);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = (int)AbpSession.UserId.Value,
                DeviceName = input.Name,
                EventUid = sysUid,
                DeviceType = DeviceType.CredentialGroup,
                DbActionType = DbActionType.Modified,
                ChangeLogs = new List<ChangeLog>()
            };

            AddFieldChangeLog(input.Name, credType.Name, "Name");
            AddFieldChangeLog(input.Notes, credType.Notes, "Notes");
            // Type is compared through its string form, like the other two string fields.
            AddFieldChangeLog($"{input.Type}", $"{credType.Type}", "Type");

            // The audit entry is sent before the mapping and the bit-length lookup.
            await SendAuditLog();

            ObjectMapper.Map(input, credType);

            // Technology may have changed, so the bit length is looked up again from the new
            // value.
            await UpdateBitLengthAsync(credType);

        }

        [AbpAuthorize(AppPermissions.Pages_CredentialGroups_Delete)]
        public async Task Delete(EntityDto input)
        {
            // An unknown id is a silent no-op; otherwise the default-map check, the credential
            // check and the read-only check must all pass before deletion.
            var credType = await _credGroupRepository.FirstOrDefaultAsync(input.Id);
            if (credType != null)
            {
                var inUse = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MapType.DefaultDeviceCredentialGroup && x.ItemId == input.Id);
                if (inUse != null)
                {
                    throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteInUseRecord"));
                }

                var inUseOnDevice = await _credentialRepository.FirstOrDefaultAsync(x => x.CredentialGroupId == input.Id);
                if (inUseOnDevice != null)
                {
                    throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteInUseRecord"));
                }
                // The name is captured before deletion so the Deleted event can carry it.
                var name = credType.Name;
                if (credType.ReadOnly)
                {

                    throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteSystemDefaultRecord"));
                }
                await _credGroupRepository.DeleteAsync(input.Id);

                await RaiseDbActionEventAsync(DeviceType.CredentialGroup, DbActionType.Deleted, input.Id, name);

            }
        }

        /// <summary>
        /// Only fields whose values differ are logged; null and an empty string count as different.
        /// </summary>
        private void AddFieldChangeLog(string newValue, string oldValue, string fieldName)
        {
            if (newValue != oldValue)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = fieldName, Old = oldValue, New = newValue });
            }
        }

        /// <summary>
        /// Returns the device's name and its JSON Identity parsed as a CustomFormatDto; a missing
        /// device or empty Identity raises RecordNotFound.
        /// </summary>
        public async Task<CreateOrEditCustomFormatDto> GetCustomFormatForEdit(EntityDto input)
        {
            var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (device != null && !string.IsNullOrEmpty(device.Identity))
            {
                return new CreateOrEditCustomFormatDto()
                {
                    Id = input.Id,
                    Name = device.Name,
                    CustomFormatDto = JsonSerializer.Deserialize<CustomFormatDto>(device.Identity)
                };
            }
            else
            {
                throw new UserFriendlyException((int)UmsErrorCodes.RecordNotFound, L("RecordNotExists"));
            }
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Custom card format numbers are drawn from 1000 up to int.MaxValue for the given
            // controller.
            return GetNextAvailableDeviceNumber(controllerId, DeviceType.CustomCardFormat, 1000, int.MaxValue);
        }

        public async Task<int> CreateOrEditCustomFormat(CreateOrEditCustomFormatDto input)
        {
            // TenantId.Value throws when the session has no tenant, so this works only in a tenant
            // context.
            var sysUid = UidHelper.BuildDeviceUid(DeviceType.SoftwareHouse, 0, AbpSession.TenantId.Value);
            var lordavo = await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == sysUid);
            // Every custom format is parented to the tenant's SoftwareHouse device, so without one
            // nothing is stored.
            if (lordavo == null)
            {
                throw new UserFriendlyException((int)UmsErrorCodes.ProcessFailed, L("FailedToProcessRequest"));
            }
            // A null Id compares as not greater than zero, so it takes the create branch.
            if (input.Id > 0)
            {
                var device = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);
                if (device != null)
                {
                    device.Name = input.Name;
                    device.Type = DeviceType.CustomCardFormat;
                    device.ParentId = lordavo.Id;
                    device.Identity = JsonSerializer.Serialize(input.CustomFormatDto);
                    // The device's cache entry is cleared after the edit is applied to the tracked
                    // entity.
                    await EventServiceClient.ClearDeviceCacheAsync(device.DeviceUid);
                }
                else
                {
                    throw new UserFriendlyException((int)UmsErrorCodes.RecordNotFound, L("RecordNotExistsForUpdate"));
                }
            }
            else
            {
                // New formats go through PrepareDeviceForStoring like other devices, and Identity
                // is set afterwards from the JSON.
                var device = await this.PrepareDeviceForStoring(new CreateOrEditDeviceDto() { Name = input.Name, Type = DeviceType.CustomCardFormat, ParentId = lordavo.Id });
                device.Identity = JsonSerializer.Serialize(input.CustomFormatDto);
                var typeId = await _deviceRepository.InsertAndGetIdAsync(device);
                input.Id = typeId;
            }

            return input.Id.Value;
        }

        public async Task DeleteCustomFormat(EntityDto input)
        {
            var customFormat = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (customFormat != null)
            {
                // A format counts as in use when a credential group's Technology equals the
                // format's Address.
                var inUse = await _credGroupRepository.FirstOrDefaultAsync(x => x.Technology == customFormat.Address);
                if (inUse != null)
                {
                    throw new UserFriendlyException((int)UmsErrorCodes.InvalidOperation, L("CannotDeleteInUseRecord"));
                }
                // The row is deleted first, then the cache entry is cleared and the Deleted event
                // raised with the name read earlier.
                await _deviceRepository.DeleteAsync(input.Id);
                await EventServiceClient.ClearDeviceCacheAsync(customFormat.DeviceUid);
                await RaiseDbActionEventAsync(DeviceType.CustomCardFormat, DbActionType.Deleted, input.Id, customFormat.Name);
            }
        }

        public Task GenerateProxyEnums(EnumsDto input)
        {
            // Completes immediately without doing anything.
            return Task.CompletedTask;
        }

        public Task<PagedResultDto<CredentialForViewDto>> GetAssignedList(ListCommonInput input)
        {
            // Passes the paging, filter and sorting through unchanged, with input.Id used as the
            // CredentialGroupId.
            return _wmsCredentialsAppService.GetAllForGroup(new GetCredentialInGroupInput { CredentialGroupId = input.Id, Filter = input.Filter, MaxResultCount = input.MaxResultCount, OnlySelected = input.OnlySelected, SkipCount = input.SkipCount, Sorting = input.Sorting });
        }
        public async Task DeleteSelectedCredentialItems()
        {
            // Bulk deletion of credentials is handled entirely by the credentials service.
            await _wmsCredentialsAppService.DeleteSelectedItems();
        }


    }
}
