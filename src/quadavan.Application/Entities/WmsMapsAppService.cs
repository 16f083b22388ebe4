/*
 * Manages map devices: a map is a Device row of type Map, its background picture is a BlobData row
 * keyed by the map id, and its placed items are MapElement rows whose static pictures live in
 * further BlobData rows keyed by element id. Most operations first load the map record and check
 * the caller's region permission before reading or writing, and many writes then raise a
 * database-action event. Listing, select-all and counting share one permission-filtered query. The
 * user's selection is kept in custom-map rows and later consumed by the batch delete. Map updates
 * and batch deletes hook the current unit of work's Completed event, so audit logging and
 * background deletion run only after the request's changes have been committed.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using System.Linq.Dynamic.Core;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using quadavan.Auditing;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using System.Text.Json;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_SiteMaps, AppPermissions.Pages_Administration_Maps)]
    public partial class WmsMapsAppService : quadavanCommonListAppServiceBase, IWmsMapsAppService
    {
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<BlobData> _blobDataRepository;
        private readonly IRepository<MapElement> _mapElementRepository;
        /// <summary>
        /// Only listAppService and customMapRepository go to the base constructor; the other
        /// dependencies are assigned to this instance.
        /// </summary>
        public WmsMapsAppService(IRepository<Device> deviceRepository, IRepository<Region> regionRepository,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<BlobData> blobDataRepository,
            IRepository<MapElement> mapElementRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IServicePermissionManager servicePermissionManager,
            ILocalizationManager localizationManager,
            IHttpContextAccessor httpContextAccessor)
              : base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _regionRepository = regionRepository;
            _blobDataRepository = blobDataRepository;
            _mapElementRepository = mapElementRepository;
            // The audit helper is built once per service instance and used by Update to record
            // field changes.
            _auditHelper = new AuditHelper(localizationManager);
        }
        /// <summary>
        /// Returns the map's id, name, region and background image for editing. The region check
        /// runs before the image is loaded, so a caller without access to the region gets the
        /// permission error rather than data.
        /// </summary>
        public async Task<MapDto> GetMapInfo(EntityDto input)
        {
            var mapRecord = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (mapRecord != null)
            {
                await CheckAllowedRegionPermission(mapRecord.RegionId);
                MapDto mapForEditDto = new MapDto { Id = mapRecord.Id, Name = mapRecord.Name, RegionId = mapRecord.RegionId };
                var image = await LoadBlobData(_blobDataRepository, mapRecord.Id, BlobType.MapImage);
                mapForEditDto.Base64Image = image;
                return mapForEditDto;
            }
            else
            {
                // The enum name of the blob type is used as a localization key, so the not-found
                // message shows a readable type along with the requested id.
                var blobTypeText = L($"{BlobType.MapImage}");
                throw new UserFriendlyException(L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }
        /// <summary>
        /// Dispatches on the id: a positive id means an existing map, while zero, negative or null
        /// ids create one. Update returns nothing, so the edit path returns the caller's own id and
        /// the create path returns the generated id.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditMapDto input)
        {
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                return await Create(input);
            }
            return input.Id.Value;
        }
        /// <summary>
        /// Creates the map device and, when CopyEntityId is positive, clones another map's
        /// background and elements into it.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Create)]
        protected async Task<int> Create(CreateOrEditMapDto input)
        {
            //Create Device
            CreateOrEditDeviceDto mapInput = new CreateOrEditDeviceDto { Type = DeviceType.Map, Name = input.Name, RegionId = input.RegionId };
            var umsDevice = ObjectMapper.Map<Device>(mapInput);
            // The tenant is stamped only when the session has one; otherwise the mapped value is
            // left as it is.
            if (AbpSession.TenantId.HasValue)
            {
                umsDevice.TenantId = AbpSession.TenantId;
            }
            // The region is checked before the insert, so nothing is written for a region the user
            // cannot use.
            await CheckAllowedRegionPermission(umsDevice.RegionId);
            var insertedId = await _deviceRepository.InsertAndGetIdAsync(umsDevice);

            //Need the id generate for creation
            mapInput.Id = insertedId;
            input.Id = insertedId;
            // The device uid embeds the generated id, so it can only be built after the insert;
            // that is why the device is written a second time.
            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(mapInput.Type, 0, insertedId);
            umsDevice.Id = insertedId;
            await _deviceRepository.UpdateAsync(umsDevice);
            if (input.CopyEntityId > 0 && insertedId > 0)
            {
                // The source map's region is checked too, so content cannot be copied out of a map
                // the user could not open. An unknown source id passes the check, and there is
                // then nothing to copy.
                await CheckMapRegionPermission(input.CopyEntityId);
                var image = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == input.CopyEntityId && x.BlobType == BlobType.MapImage);
                if (image != null)
                {
                    // The background bytes are copied into a new blob keyed by the new map id.
                    await _blobDataRepository.InsertOrUpdateAsync(new BlobData { BlobType = image.BlobType, Content = image.Content, RefId = insertedId });
                }
                var mapElements = await _mapElementRepository.GetAll().Where(x => x.MapId == input.CopyEntityId).ToListAsync();
                foreach (var mapElement in mapElements)
                {
                    // Each element is re-inserted under the new map with all display fields
                    // copied. The new id is needed at once because static pictures are stored as
                    // blobs keyed by element id, not by map id.
                    var newElementId = await _mapElementRepository.InsertAndGetIdAsync(new MapElement
                    {
                        MapId = insertedId,
                        Data = mapElement.Data,
                        DeviceUid = mapElement.DeviceUid,
                        IconType = mapElement.IconType,
                        IconImage = mapElement.IconImage,
                        Height = mapElement.Height,
                        Width = mapElement.Width,
                        PosX = mapElement.PosX,
                        PosY = mapElement.PosY,
                        Rotation = mapElement.Rotation,
                        Text = mapElement.Text
                    });
                    // Looking up the StaticImage blob by the old element id and re-keying it to
                    // newElementId keeps each copied element paired with its own picture.
                    var elementImage = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == mapElement.Id && x.BlobType == BlobType.StaticImage);
                    if (elementImage != null)
                    {
                        await _blobDataRepository.InsertAsync(new BlobData { BlobType = elementImage.BlobType, Content = elementImage.Content, RefId = newElementId });
                    }
                }
            }
            await RaiseDbActionEventAsync(DeviceType.Map, DbActionType.Added, insertedId, input.Name, null);
            // mapInput.Id was set from insertedId above, so this returns the new map's id.
            return mapInput.Id.Value;
        }
        /// <summary>
        /// Edits the name and region of an existing map device. The entity is tracked, so mapping
        /// the dto onto it on the last step is what the unit of work saves.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Edit)]
        protected virtual async Task Update(CreateOrEditMapDto input)
        {
            // Sending the audit log is deferred to the unit of work's Completed event, so it runs
            // only after the changes below have been committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await SendAuditLog();
                return;
            };
            CreateOrEditDeviceDto mapInput = new CreateOrEditDeviceDto { Id = input.Id, Type = DeviceType.Map, Name = input.Name, RegionId = input.RegionId };
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync((int)mapInput.Id);
            if (umsDevice == null)
            {
                // The numeric codes 5 and 10 let the client tell a missing record apart from a
                // non-map device behind the same id.
                throw new UserFriendlyException(5, L("RecordNotExistsForUpdate"));
            }
            // An id that belongs to another device type is refused, so this service cannot rename
            // or move non-map devices.
            if (mapInput.Type != umsDevice.Type)
            {
                throw new UserFriendlyException(10, L("DeviceTypeMismatched", umsDevice.Type));
            }
            try
            {
                // Both regions are checked: moving a map needs rights over the region it is going
                // to and the region it is in now.
                await CheckAllowedRegionPermission(mapInput.RegionId);
                await CheckAllowedRegionPermission(umsDevice.RegionId);
                //Audit Log
                await _auditHelper.InitAsync(mapInput, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Modified);
                _umsAuditInfo = _auditHelper.GetUmsAuditInfo();
                AuditHelper.AddTextChangeLog("Name", input.Name, umsDevice.Name, _umsAuditInfo);
                AuditHelper.AddRegionChangeLog(input.RegionId, umsDevice.RegionId, _umsAuditInfo);
                ObjectMapper.Map<CreateOrEditDeviceDto, Device>(mapInput, umsDevice);
            }
            catch (JsonException ex)
            {
                // JSON errors raised while preparing the audit data reach the client as a
                // user-facing error with code 1.
                throw new UserFriendlyException(1, ex.Message);
            }
        }

        /// <summary>
        /// Removes a map together with its elements and images; an unknown id is ignored without
        /// error.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Delete)]
        public async Task Delete(EntityDto input)
        {
            var mapRecord = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (mapRecord != null)
            {
                await CheckAllowedRegionPermission(mapRecord.RegionId);

                // Static-image elements are recognised by a device uid that starts with the
                // numeric StaticImage type followed by a dot. Their ids are collected first
                // because their blobs are keyed by element id, and the elements themselves are
                // deleted in the next step.
                string staticImageType = $"{(int)DeviceType.StaticImage}.";
                var listBlob = await _mapElementRepository.GetAll().Where(x => x.MapId == input.Id && x.DeviceUid.StartsWith(staticImageType)).Select(x => x.Id).ToListAsync();
                await _blobDataRepository.DeleteAsync(x => x.BlobType == BlobType.StaticImage && listBlob.Contains(x.RefId));
                await _mapElementRepository.DeleteAsync(x => x.MapId == input.Id);
                // The background blob is keyed by the map id itself.
                await _blobDataRepository.DeleteAsync(x => x.BlobType == BlobType.MapImage && x.RefId == input.Id);

                // The event is raised before the device row is deleted, using the name read at the
                // start.
                await RaiseDbActionEventAsync(DeviceType.Map, DbActionType.Deleted, mapRecord.Id, mapRecord.Name);
                await _deviceRepository.DeleteAsync(mapRecord.Id);
            }
        }

        /// <summary>
        /// Builds the shared, unsorted query: map devices only, an optional name filter, and a
        /// region restriction for users without full access. Maps with no region stay visible to
        /// everyone.
        /// </summary>
        private async Task<IQueryable<MapDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            var query = from e in _deviceRepository.GetAll().Where(x => x.Type == DeviceType.Map)
                        select new MapDto
                        {
                            Id = e.Id,
                            Name = e.Name,
                            RegionId = e.RegionId,
                        };
            query = query.WhereIf(!input.Filter.IsNullOrWhiteSpace(), e => e.Name.Contains(input.Filter));
            if (AbpSession.UserId != null)
            {
                var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
                query = query.WhereIf(!currentPermission.FullAccess, e => e.RegionId == null || currentPermission.RegionIds.Contains((int)e.RegionId));
                // Building the query also prepares the permitted list, using the input's
                // AllSelected flag and the current user id.
                await PreparePermittedList(input.AllSelected, (int)AbpSession.UserId.Value);
            }
            else
            {
                // Without a logged-in user, no query is returned and the caller gets a not-found
                // error.
                throw new UserFriendlyException(L("RecordNotFound"));
            }
            return query;
        }
        public async Task<PagedResultDto<MapDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filteredRecords = await GetAllQuery(input);

            // Sorting takes a dynamic LINQ string and defaults to ascending name. The count comes
            // from the unpaged query, so 35 matches with a page of 10 starting at 30 give 5 rows
            // and a total of 35.
            var pagedAndFilteredRecords = filteredRecords.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting).PageBy(input);
            var totalCount = await filteredRecords.CountAsync();
            var result = await pagedAndFilteredRecords.ToListAsync();
            return new PagedResultDto<MapDto>(totalCount, result);
        }

        public Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // The second argument tells the base whether a filter is active, meaning the filter
            // text is not blank.
            return UpdateSelectAll(input, !input.Filter.IsNullOrWhiteSpace());
        }
        /// <summary>
        /// Base hook for select-all: reuses the same filtered and sorted query and returns at most
        /// the first 5000 map ids.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAllWmsCommonsInput;
            var filteredRecords = (await GetAllQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await filteredRecords.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // Ignores param and counts through a newly constructed input instead of the caller's.
            var filteredRecords = await GetAllQuery(new GetAllWmsCommonsInput());
            return await filteredRecords.CountAsync();
        }
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> deviceRepository)
        {
            // Whatever repository the base passes in, the selection query is built over the device
            // repository, restricted to map devices.
            return base.GetSelectedItemsQuery(_deviceRepository, DeviceType.Map);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Delete)]
        public async Task DeleteSelectedItems()
        {
            // Completed handlers are async void, so the request does not wait for the deletion.
            // The handler runs after commit, so the selection prepared below is already stored
            // when the background pass reads it.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                //Must use different db context
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
                return;
            };
            await PrepareSelectedList(DeviceType.Map);
        }
        /// <summary>
        /// Runs with its own DbContext outside the request; _userId and _tenantId decide whose
        /// selection is processed and who the events are attributed to.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // The selected ids come from this user's SelectedDevice rows in the custom-map
                // table.
                var selectedMaps = await db.CustomMaps.Where(x => x.MapType == MapType.SelectedDevice && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                List<int> mapList = new List<int>();
                foreach (var id in selectedMaps)
                {
                    var dev = await db.Devices.FirstOrDefaultAsync(x => x.Id == id);
                    //This is to not run raiseDbAction if we are in the middle of deleting body, which ram will go out if no control
                    if (dev != null && dev.Type == DeviceType.Map)
                    {
                        // The device row is removed with raw SQL rather than through the
                        // repository, and the event is given the stored user and tenant ids
                        // explicitly.
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where Id = {id}");
                        var devName = dev.Name;
                        await RaiseDbActionEventAsync(DeviceType.Map, DbActionType.Deleted, id, devName, _userId, _tenantId);

                    }
                    // Every processed id counts toward the batch, whether or not it was deleted.
                    // Each time 10 have gathered, their in-progress entries are cleared and saved.
                    // With 23 selections, clearing happens after the 10th and the 20th, and the
                    // last 3 are left to the final statement.
                    mapList.Add(id);
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }
                // One statement finally removes all remaining selection rows for this user, which
                // covers the partial last batch.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.SelectedDevice}");
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Adds or replaces the map's background image. A missing map and empty image data both end
        /// in the not-found error.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Edit)]
        public async Task ChangeBackgroundImage(BlobDto input)
        {
            var blobTypeText = L($"{BlobType.MapImage}");
            var mapRecord = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (mapRecord != null && !string.IsNullOrEmpty(input.Base64Data))
            {
                await CheckAllowedRegionPermission(mapRecord.RegionId);
                var image = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == mapRecord.Id
                                                                           && x.BlobType == BlobType.MapImage);
                var dbActionType = DbActionType.Modified;
                // When there is no existing blob, a new one keyed by the map id is created and the
                // event is reported as Added instead of Modified.
                if (image == null)
                {
                    image = new BlobData { RefId = input.Id, BlobType = BlobType.MapImage };
                    dbActionType = DbActionType.Added;
                }
                else
                {
                    dbActionType = DbActionType.Modified;
                }
                // Inputs longer than 13981017 characters are refused before any conversion.
                if (input.Base64Data.Length > 13981017)
                {
                    throw new UserFriendlyException(L("PhotoMaxFileSizeExceeded", blobTypeText, input.Id));
                }
                // GetBase64Bytes turns the base64 text into the stored bytes. InsertOrUpdateAsync
                // handles both the new-blob and existing-blob cases in one call.
                image.Content = GetBase64Bytes(input.Id, input.Base64Data, BlobType.MapImage);
                await _blobDataRepository.InsertOrUpdateAsync(image);
                // The event name appends the localized MapImage label to the map name, and the
                // map's region is passed with it.
                await RaiseCommonDbActionEventAsync(DeviceType.Map, dbActionType, mapRecord.Id, mapRecord.Name + " " + L("MapImage"), mapRecord.RegionId, null, null, null);

            }
            else
            {
                throw new UserFriendlyException(L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }
        /// <summary>
        /// Positive ids update and all others create. CreateMapElement writes the new id back into
        /// input.Id, so the same return works for both paths. If an update finds no element, the
        /// caller's id comes back unchanged.
        /// </summary>
        public async Task<int> CreateOrEditMapElement(CreateOrEditMapElementDto input)
        {
            if (input.Id > 0)
            {
                await UpdateMapElement(input);
            }
            else
            {
                await CreateMapElement(input);
            }
            return input.Id.Value;
        }

        /// <summary>
        /// Stores an element's static picture keyed by element id, as the UTF-8 bytes of the base64
        /// text itself rather than decoded bytes. The blob is created on first use and overwritten
        /// afterwards.
        /// </summary>
        private async Task AddOrUpdateImageData(PhotoDto input)
        {
            var blobTypeText = L($"{BlobType.StaticImage}");
            var mapElementImage = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == input.Id && x.BlobType == BlobType.StaticImage);
            if (mapElementImage == null)
            {
                mapElementImage = new BlobData { RefId = input.Id, BlobType = BlobType.StaticImage };
            }
            // This is the same length limit that applies to map backgrounds.
            if (input.Base64Data.Length > 13981017)
            {
                throw new UserFriendlyException(L("PhotoMaxFileSizeExceeded", blobTypeText, input.Id));
            }
            mapElementImage.Content = Encoding.UTF8.GetBytes(input.Base64Data);
            await _blobDataRepository.InsertOrUpdateAsync(mapElementImage);
        }
        /// <summary>
        /// Checks region rights for a map's region; when the map id is unknown, the check is
        /// skipped rather than failing.
        /// </summary>
        private async Task CheckMapRegionPermission(int mapId)
        {
            var map = await _deviceRepository.FirstOrDefaultAsync(mapId);
            if (map != null)
            {
                await CheckAllowedRegionPermission(map.RegionId);
            }
        }
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Create)]
        private async Task CreateMapElement(CreateOrEditMapElementDto input)
        {
            var element = ObjectMapper.Map<MapElement>(input);
            // Permission is checked on the map that the new element will belong to.
            await CheckMapRegionPermission(element.MapId);
            string imageBlob = null;
            if (UidHelper.GetDeviceType(element.DeviceUid) == DeviceType.StaticImage)
            {
                //We need to separate the icon image for static image to blob data
                element.IconImage = null;
                imageBlob = input.IconImage;
            }

            // The element must be inserted first because its generated id becomes the RefId of the
            // picture blob.
            var insertedId = await _mapElementRepository.InsertAndGetIdAsync(element);
            if (!string.IsNullOrEmpty(imageBlob))
            {
                var dto = new PhotoDto { Id = insertedId, Base64Data = imageBlob };
                await AddOrUpdateImageData(dto);
            }
            // Writing the id back lets CreateOrEditMapElement return the new element id.
            input.Id = insertedId;
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Edit)]
        private async Task UpdateMapElement(CreateOrEditMapElementDto input)
        {
            // A missing element is ignored without error.
            var element = await _mapElementRepository.FirstOrDefaultAsync(input.Id.Value);

            if (element != null)
            {
                // Rights are checked on the element's current map before anything changes.
                await CheckMapRegionPermission(element.MapId);
                string imageBlob = null;
                if (UidHelper.GetDeviceType(input.DeviceUid) == DeviceType.StaticImage)
                {
                    // For static images, the picture is taken out of the dto before mapping, so
                    // the image text ends up only in the blob row, as it does on create.
                    imageBlob = input.IconImage;
                    input.IconImage = null;
                }
                var previousMapId = element.MapId;
                ObjectMapper.Map(input, element);
                // If the update moves the element to another map, the destination map's region is
                // checked as well.
                if (element.MapId != previousMapId)
                {
                    await CheckMapRegionPermission(element.MapId);
                }
                if (!string.IsNullOrEmpty(imageBlob))
                {
                    var dto = new PhotoDto { Id = element.Id, Base64Data = imageBlob };
                    await AddOrUpdateImageData(dto);
                }
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Delete)]
        public async Task DeleteMapElement(EntityDto input)
        {
            var mapeElement = await _mapElementRepository.FirstOrDefaultAsync(input.Id);
            if (mapeElement != null)
            {
                // When the owning map is gone, the element is still deleted, but without a region
                // check or an event, since both need the map.
                var map = await _deviceRepository.FirstOrDefaultAsync(mapeElement.MapId);
                if (map != null)
                {
                    await CheckAllowedRegionPermission(map.RegionId);
                }
                await _mapElementRepository.DeleteAsync(input.Id);
                if (map != null)
                {
                    // The event name combines the map name with the element text.
                    await RaiseDbActionEventAsync(DeviceType.MapElement, DbActionType.Deleted, mapeElement.Id, map.Name + " " + mapeElement.Text);
                }
            }
        }
        /// <summary>
        /// Returns all elements of one map as edit dtos, including their icon images. Static-image
        /// pictures are not part of this result because they are stored in blob rows.
        /// </summary>
        public async Task<IList<CreateOrEditMapElementDto>> GetMapElements(EntityDto input)
        {
            await CheckMapRegionPermission(input.Id);
            var query = _mapElementRepository.GetAll().Where(x => x.MapId == input.Id)
                .Select(x => new CreateOrEditMapElementDto
                {
                    Id = x.Id,
                    MapId = x.MapId,
                    Data = x.Data,
                    DeviceUid = x.DeviceUid,
                    IconType = x.IconType,
                    IconImage = x.IconImage,
                    Height = x.Height,
                    Width = x.Width,
                    PosX = x.PosX,
                    PosY = x.PosY,
                    Rotation = x.Rotation,
                    Text = x.Text
                });
            return await query.ToListAsync();
        }
        /// <summary>
        /// Lists the maps, among those the user may see, that contain an element for the given
        /// device uid. Distinct collapses a map holding several elements for the same device into a
        /// single entry.
        /// </summary>
        public async Task<IList<LinkMap>> GetDeviceMaps(string deviceUid)
        {
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);

            var query = _deviceRepository.GetAll().Where(e => e.Type == DeviceType.Map)
                        .WhereIf(!currentPermission.FullAccess, e => e.RegionId == null || currentPermission.RegionIds.Contains((int)e.RegionId));

            var mapQuery = _mapElementRepository.GetAll().Join(query, x => x.MapId, dev => dev.Id, (x, dev) => new { x, dev }).Where(x => x.x.DeviceUid == deviceUid).Select(h => new LinkMap { MapId = h.x.MapId, MapDescription = h.dev.Name });
            return await mapQuery.Distinct().ToListAsync();
        }

        /// <summary>
        /// Applies a batch of element changes. Items flagged AddNModifyOrRemove are created or
        /// updated by id; the other items are deleted if they exist, after a region check on their
        /// map.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Maps_Edit)]
        public async Task UpdateMapElements(List<CreateOrEditMapElementDto> input)
        {
            foreach (var item in input)
            {
                if (item.AddNModifyOrRemove)
                {
                    if (item.Id > 0)
                    {
                        await UpdateMapElement(item);
                    }
                    else
                    {
                        await CreateMapElement(item);
                    }
                }
                else
                {
                    // An element marked for removal that no longer exists is skipped.
                    var existingElement = await _mapElementRepository.FirstOrDefaultAsync((int)item.Id);
                    if (existingElement != null)
                    {
                        await CheckMapRegionPermission(existingElement.MapId);
                        await _mapElementRepository.DeleteAsync((int)item.Id);
                    }
                }
            }
            // The list must not be empty, because the event's map id is read from its first item.
            var mapId = input.FirstOrDefault().MapId;
            // Device uids are deduplicated, so each linked device's name appears once in the event
            // text. For example, three elements over two devices give two names joined by a comma.
            var deviceUids = new HashSet<string>();
            foreach (var item in input)
            {
                deviceUids.Add(item.DeviceUid);
            }
            var deviceNames = from dev in _deviceRepository.GetAll().Where(dev => deviceUids.Contains(dev.DeviceUid))
                              select dev.Name;

            var devices = string.Join(", ", deviceNames);
            await RaiseDbActionEventAsync(DeviceType.MapElement, DbActionType.Modified, mapId, devices, null);
        }
    }
}
