/*
 * Manages API-key devices of the two API device types: it lists, pages, selects, creates, edits,
 * deletes and counts them, and checks them against the license. GetAllQuery builds one filtered
 * projection that serves the paged list, the select-all count and the id list used by the
 * inherited selection logic. Create and Update check region access and key uniqueness, and Update
 * writes audit entries through a shared helper. Batch deletion runs in two stages: selected ids
 * are first prepared as an in-progress list, then removed in the background after the request's
 * unit of work completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.Dtos;
using quadavan.Service;
using quadavan.Services;
using quadavan.Auditing;
using quadavan.Authorization;

namespace quadavan.Entities
{
	public partial class WmsApisAppService : quadavanCommonListAppServiceBase, IWmsApisAppService
	{
		private readonly ILicenseAppService _licenseAppService;
		private readonly IApiServiceManager _apiServiceManager;
		private readonly IRepository<Region> _regionRepository;
		/// <summary>
		/// This one helper instance holds audit state, so InitApiAudit must be called before the
		/// Add calls and before SendAuditLog in each operation.
		/// </summary>
		private ApiAuditHelper _apiAuditHelper;

		public WmsApisAppService(IListAppService listAppService, IUnitOfWorkManager unitOfWorkManager, IRepository<Device> deviceRepository, IRepository<Region> regionRepository,
			IRepository<CustomMap> customMapRepository, ILicenseAppService licenseAppService, IApiServiceManager apiServiceManager,
			IServicePermissionManager servicePermissionManager)
			: base(listAppService, customMapRepository)
		{
			_licenseAppService = licenseAppService;
			_apiServiceManager = apiServiceManager;
			_regionRepository = regionRepository;
			_deviceRepository = deviceRepository;
			_unitOfWorkManager = unitOfWorkManager;
			_servicePermissionManager = servicePermissionManager;
			_apiAuditHelper = new ApiAuditHelper();
		}

		/// <summary>
		/// Limits results to the regions the caller may access. A null list from the region check
		/// adds no region filter.
		/// </summary>
		private async Task<IQueryable<ApiViewDto>> GetAllQuery(GetApisInput input)
		{
			var fitleredRegionIds = await GetRegionsFilteredByAccess(input.RegionIdsFilter);

			var query = _deviceRepository.GetAll()
							.Where(x => (int)x.Type == (int)DeviceType.Cardholder_API ||
										(int)x.Type == (int)DeviceType.ThirdParty_API)
							.WhereIf(fitleredRegionIds != null, x => fitleredRegionIds.Contains((int)x.RegionId))
							.WhereIf(input.IdFilter.HasValue, x => x.Id == input.IdFilter)
							.WhereIf(input.NameFilter != null, x => x.Name.Contains(input.NameFilter))
							.WhereIf(input.DisabledFilter == true, x => x.Enabled == true)
							.Select(x => new ApiViewDto
							{
								Id = x.Id,
								Name = x.Name,
								IdentityAlias = x.Identity.Substring(0, 5),
								Type = (int)x.Type,
								Enabled = x.Enabled,
								CreationTime = x.CreationTime
							}
							);

			// When allSelected is true, the stored ids are exclusions. For example, with stored
			// ids {4, 9}, every row except 4 and 9 is returned. Otherwise only 4 and 9 are
			// returned.
			if (input.Filter != null && input.Filter.ToLower() == "selecteditemsonly")
			{
				var userId = AbpSession.GetUserId();
				var allSelected = await CheckAllSelected();
				var selectItemIds = _unitOfWorkManager.Current.GetAllSelectedListIds(input.List, userId);

				if (allSelected)
				{
					query = query.Where(x => !selectItemIds.Contains(x.Id));
				}
				else
					query = query.Where(x => selectItemIds.Contains(x.Id));
			}
			return query.AsNoTracking();
		}

		public virtual async Task<PagedResultDto<ApiViewDto>> GetAll(GetApisInput input)
		{
			var query = await GetAllQuery(input);
			// The total count comes from the unpaged query, so it reports every matching row and
			// not just the current page. Sorting defaults to "Name asc".
			var pagedAndFilteredSites = query
				.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting)
				.PageBy(input);

			var totalCount = await query.CountAsync();
			var data = await pagedAndFilteredSites.ToListAsync();
			return new PagedResultDto<ApiViewDto>(
					totalCount,
					data
				);
		}

		public async Task DeleteSelectedItems()
		{
			// The handler is attached before PrepareSelectedList, so the background delete starts
			// only after this unit of work, and the in-progress list it wrote, completes.
			_unitOfWorkManager.Current.Completed += async (sender, args) =>
			{
				await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
			};

			var deviceTypes = new List<DeviceType>() { DeviceType.Cardholder_API, DeviceType.ThirdParty_API };
			await PrepareSelectedList(deviceTypes);
		}

		public async Task<int> SelectAll(GetApisInput input)
		{
			return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
		}

		/// <summary>
		/// Counts with a default input, so the caller's filter does not narrow this count.
		/// </summary>
		protected override async Task<int> GetAllQueryCount<T>(T filterParam)
		{
			var itemsAndFilteredItemsCount = await GetAllQuery(new GetApisInput());
			return await itemsAndFilteredItemsCount.CountAsync();
		}

		protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
		{
			var input = filterParam as GetApisInput;

			var allFilterdItems = (await GetAllQuery(input))
						.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

			// Returns at most the first 5000 ids in sort order.
			var pagedAndFilteredSites = await allFilterdItems.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 })
				.ToListAsync();

			return pagedAndFilteredSites.Select(x => x.Id).ToList();
		}

		/// <summary>
		/// Opens its own DbContext because it runs after the request's unit of work has ended. It
		/// uses the inherited _userId and _tenantId.
		/// </summary>
		private async Task ProcessBatchDeleteBackgound()
		{
			using (var db = quadavanServiceDbContext.CreateDbContext())
			{
				var mapItemsIds = await db.CustomMaps.Where(x => (int)x.MapType == (int)MappingType.InprogressPanelList && x.PrimaryId == _userId).Select(x => x.ItemId)
					.ToListAsync();
				var mapList = new List<int>();
				// Ids are removed from the in-progress list in groups of ten. With 23 ids, groups
				// are cleared after ids 10 and 20, and the final statement removes the remaining
				// 3. Ids whose device is missing or is not an API type are still cleared, but
				// nothing is deleted for them.
				foreach (var id in mapItemsIds)
				{
					var dev = await db.Devices.FirstOrDefaultAsync(x => x.Id == id);
					if (dev != null)
					{
						if ((int)dev.Type == (int)DeviceType.Cardholder_API || (int)dev.Type == (int)DeviceType.ThirdParty_API)
						{
							await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where Id = {id}");
							var name = dev.Name;
							await RaiseDbActionEventAsync(dev.Type, DbActionType.Deleted, id, name, _userId, _tenantId);
						}
					}
					mapList.Add(id);
					if (mapList.Count == 10)
					{
						await ClearInProgessList(db, mapList);
						mapList.Clear();
						await db.SaveChangesAsync();
					}
				}
				await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.InprogressPanelList}");
				await db.SaveChangesAsync();
			}
		}

		[AbpAuthorize(AppPermissions.Pages_ExternalApis)]
		public async Task<CreateOrEditApiDto> GetApiForEdit(EntityDto input)
		{
			// A missing id skips the region check and maps null.
			var api = await _deviceRepository.FirstOrDefaultAsync(input.Id);
			if (api != null)
				await CheckAllowedRegionPermission(api.RegionId);

			return ObjectMapper.Map<CreateOrEditApiDto>(api);
		}

		public async Task<int> CreateOrEdit(CreateOrEditApiDto input)
		{
			// Create writes the new id back into input.Id, so both branches return the saved id.
			if (input.Id > 0)
			{
				await Update(input);
			}
			else
			{
				await Create(input);
			}
			return input.Id;
		}

		[AbpAuthorize(AppPermissions.Pages_ExternalApis)]
		protected virtual async Task Create(CreateOrEditApiDto input)
		{
			// The license check runs before anything is written. It throws when the limit is
			// reached or when no license module covers this type.
			await CheckWmsPlusApiLicenseCountAsync(input.ApiType);

			// A key must be unique among devices of the same type.
			var keyExistsWithSameIdentity = await _deviceRepository.FirstOrDefaultAsync(x =>
				x.Type == (DeviceType)input.ApiType &&
				x.Identity == input.Identity);
			if (keyExistsWithSameIdentity != null)
				throw new UserFriendlyException((int)ApplicationErrorCode.ApiKeyInuse, L("ApiKeyInuse"));

			var api = ObjectMapper.Map<Device>(input);
			if (AbpSession.TenantId != null)
				api.TenantId = AbpSession.TenantId;
			api.CreatorUserId = AbpSession.UserId;
			api.CreationTime = DateTime.Now;
			// The insert comes first because DeviceUid is built from the generated id, and that
			// requires the following Update.
			api.Id = await _deviceRepository.InsertAndGetIdAsync(api);

			input.Id = api.Id;
			api.DeviceUid = UidHelper.BuildDeviceUid((DeviceType)input.ApiType, 0, api.Id);
			_deviceRepository.Update(api);
			await this.RaiseDbActionEventAsync((DeviceType)input.ApiType, DbActionType.Added, input.Id, input.Name);
		}

		[AbpAuthorize(AppPermissions.Pages_ExternalApis)]
		protected virtual async Task Update(CreateOrEditApiDto input)
		{
			var api = await _deviceRepository.GetAsync(input.Id);
			if (api.Type != DeviceType.Cardholder_API &&
				api.Type != DeviceType.ThirdParty_API)
				throw new UserFriendlyException((int)ApplicationErrorCode.InvalidApiId, L("InvalidApiId"));
			await CheckAllowedRegionPermission(api.RegionId);

			// The audit helper compares input against the entity before ObjectMapper overwrites
			// it, so these calls must stay above the Map.
			_apiAuditHelper.InitApiAudit(input, api, (int)AbpSession.UserId.Value, DbActionType.Modified);
			_apiAuditHelper.AddApiNameChangeLog(input, api);
			_apiAuditHelper.AddApiChangesLog(input, api);

			if (input.RegionId != api.RegionId)
			{
				string oldRegionName = string.Empty;
				string newRegionName = string.Empty;

				// A null region on either side is logged as an empty name.
				if (api.RegionId != null)
				{
					var oldRegion = await _regionRepository.GetAsync((int)api.RegionId);
					oldRegionName = oldRegion.Name;
				}
				if (input.RegionId != null)
				{
					var newRegion = await _regionRepository.GetAsync((int)input.RegionId);
					newRegionName = newRegion.Name;
				}

				_apiAuditHelper.AddFieldAuditLog("Region", oldRegionName, newRegionName);
			}

			var keyExistsWithSameIdentity = await _deviceRepository.FirstOrDefaultAsync(x =>
				x.Type == (DeviceType)input.ApiType &&
				x.Identity == input.Identity);
			// A match on the record being edited is allowed.
			if (keyExistsWithSameIdentity != null && keyExistsWithSameIdentity.Id != input.Id)
				throw new UserFriendlyException((int)ApplicationErrorCode.ApiKeyInuse, L("ApiKeyInuse"));

			// Deregistration uses the old Identity, which is still on api at this point. It runs
			// when the enabled flag or the key changes.
			if (input.Enabled != api.Enabled || input.Identity != api.Identity)
				await _apiServiceManager.DeregisterApiKey(api.Identity);
			ObjectMapper.Map(input, api);

			await _apiAuditHelper.SendAuditLog();
		}

		[AbpAuthorize(AppPermissions.Pages_ExternalApis)]
		public async Task Delete(EntityDto input)
		{
			// An unknown id is a silent no-op, and no audit entry is sent for it.
			var api = await _deviceRepository.FirstOrDefaultAsync(input.Id);
			if (api != null)
			{
				await CheckAllowedRegionPermission(api.RegionId);
				await _deviceRepository.DeleteAsync(input.Id);

				_apiAuditHelper.InitApiAudit(null, api, (int)AbpSession.UserId.Value, DbActionType.Deleted);
				await _apiAuditHelper.SendAuditLog();
			}
		}

		public async Task<ApiCountsDto> GetApiCounts()
		{
			var cardholderApiCount = await _deviceRepository.CountAsync(x => (int)x.Type == (int)DeviceType.Cardholder_API);
			var thirdPartyApiCount = await _deviceRepository.CountAsync(x => (int)x.Type == (int)DeviceType.ThirdParty_API);
			return new ApiCountsDto()
			{
				CardholderApiCount = cardholderApiCount,
				ThirdPartyApiCount = thirdPartyApiCount
			};
		}

		private async Task CheckWmsPlusApiLicenseCountAsync(ApiType apiType)
		{
			// The ApiType value is cast to DeviceType to count existing devices of the matching
			// type.
			var apiCount = await _deviceRepository.CountAsync(x => (int)x.Type == (int)(DeviceType)apiType);
			var licenseInfo = await _licenseAppService.GetLicenseInfo();
			if (licenseInfo.Modules != null)
			{
				foreach (var module in licenseInfo.Modules)
				{
					if (((int)apiType == (int)ApiType.Cardholder && (int)module.ModuleType == (int)ModuleType.CardholderApi)
						|| ((int)apiType == (int)ApiType.ThirdParty && (int)module.ModuleType == (int)ModuleType.ThirdPartyCustomApi))
					{
						// The module value must parse as an integer. For example, with value "5",
						// a fifth existing key blocks creation, while four existing keys let it
						// proceed.
						var maxCount = int.Parse(module.Value);
						if (apiCount >= maxCount)
						{
							if ((int)apiType == (int)ApiType.Cardholder)
								throw new UserFriendlyException(L("MaximumApiCount_Error_Message", L("CardholderApi")), L("MaximumApiCount_Error_Detail", L("CardholderApis"),maxCount));
							else
								throw new UserFriendlyException(L("MaximumApiCount_Error_Message", L("ThirdPartyApi")), L("MaximumApiCount_Error_Detail", L("ThirdPartyApis"), maxCount));
						}
						else
							return;
					}
				}
			}
			// Reached when Modules is null or no module matches this API type.
			throw new UserFriendlyException(L("SystemIsUnlicensed"));
		}
	}
}
