/*
 * Works out which regions a user may act in and caches the answer per tenant and user.
 * GetUserLoginPermissionAsync is the cache entry point: on a miss it reads the user's Permission
 * region maps. It marks full access when one of them is the tenant's internal FullAccessRegion;
 * otherwise it collects the mapped regions plus all their sub-regions. GetAllowedRegionIds and
 * GetAllowedRegionsByFeatureAsync turn that result into region ids, expanding full access to every
 * region. This class never updates a cached entry itself, so the Refresh methods must be called
 * after region or mapping changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Caching;
using Abp.Runtime.Session;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    /// <summary>
    /// Transient, so each resolve gives a new instance; the only state shared between instances is
    /// the cache.
    /// </summary>
    public class ServicePermissionManager : IServicePermissionManager, ITransientDependency
    {
        /// <summary>
        /// Keys have the form "tenantId-userId". The host's TenantId is null and formats as empty,
        /// so host user 5 gets the key "-5".
        /// </summary>
        public const string CacheName = "UserRegionPermissions";

        /// <summary>Name of the internal region whose users have access to every region (made by the tenant seed).</summary>
        public const string FullAccessRegionName = "FullAccessRegion";

        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<RegionMap> _regionMapRepository;
        private readonly IPermissionChecker _permissionChecker;
        private readonly ICacheManager _cacheManager;
        private readonly IAbpSession _abpSession;

        public ServicePermissionManager(
            IRepository<Region> regionRepository,
            IRepository<RegionMap> regionMapRepository,
            IPermissionChecker permissionChecker,
            ICacheManager cacheManager,
            IAbpSession abpSession)
        {
            _regionRepository = regionRepository;
            _regionMapRepository = regionMapRepository;
            _permissionChecker = permissionChecker;
            _cacheManager = cacheManager;
            _abpSession = abpSession;
        }

        [UnitOfWork]
        public virtual async Task<UserPermissionInfo> GetUserLoginPermissionAsync(long userId)
        {
            // The key uses the session's tenant, so the same user id gets a separate entry under
            // each tenant.
            var key = $"{_abpSession.TenantId}-{userId}";
            // The as cast gives null both for a missing entry and for an entry of another type,
            // and either one leads to a rebuild.
            var cached = _cacheManager.GetCache(CacheName).GetOrDefault(key) as UserPermissionInfo;
            if (cached != null)
            {
                return cached;
            }

            var info = await BuildUserPermissionAsync(userId);
            // The result is stored even when it grants no regions, so an empty answer is also
            // cached.
            _cacheManager.GetCache(CacheName).Set(key, info);
            return info;
        }

        [UnitOfWork]
        public virtual async Task<List<int>> GetAllowedRegionIds(IAbpSession session)
        {
            // A session with no user gets an empty list, not an error.
            if (!session.UserId.HasValue)
            {
                return new List<int>();
            }

            return await GetAllowedRegionIdsOfUserAsync(session.UserId.Value);
        }

        [UnitOfWork]
        public virtual async Task<List<int>> GetAllowedRegionsByFeatureAsync(string permissionName, long? userId)
        {
            // Checks the permission for this user under the session's tenant; a null user or a
            // denied permission returns an empty list before any region lookup.
            if (!userId.HasValue ||
                !await _permissionChecker.IsGrantedAsync(new UserIdentifier(_abpSession.TenantId, userId.Value), permissionName))
            {
                return new List<int>();
            }

            return await GetAllowedRegionIdsOfUserAsync(userId.Value);
        }

        [UnitOfWork]
        public virtual async Task<int> GetFullAccessRegionIdAsync()
        {
            // Only an Internal region with exactly this name counts. ABP's data filters limit the
            // search to the current tenant and undeleted rows, and 0 means no such region.
            var region = await _regionRepository.FirstOrDefaultAsync(r => r.Internal && r.Name == FullAccessRegionName);
            return region?.Id ?? 0;
        }

        [UnitOfWork]
        public virtual Task<List<int>> GetSubRegionsAsync(int regionId, bool recursive)
        {
            // Breadth-first walk over SubRegion maps, where RegionId is the parent and PrimaryId
            // the child. seen starts with the root, and only ids that seen.Add accepts pass
            // through. A cycle, or a child reached twice, is therefore reported once, and the loop
            // always ends.
            var result = new List<int>();
            var seen = new HashSet<int> { regionId };
            var parents = new List<int> { regionId };
            while (parents.Count > 0)
            {
                // The first ToList runs the database query, and the seen.Add filter then runs in
                // memory on the results.
                var children = _regionMapRepository.GetAll()
                    .Where(m => m.MapType == RegionMapType.SubRegion && parents.Contains(m.RegionId))
                    .Select(m => m.PrimaryId)
                    .ToList()
                    .Where(seen.Add)
                    .ToList();

                result.AddRange(children);
                // A non-recursive call stops after one level. Example: with maps 1→2, 2→3 and 3→1,
                // a recursive call from 1 yields [2, 3]; the next level finds 1, which is already
                // seen, so the walk ends.
                parents = recursive ? children : new List<int>();
            }

            // The work is synchronous; the result is wrapped in a task only to match the async
            // interface.
            return Task.FromResult(result);
        }

        public void RefreshRegionsPermission(IList<int> regionIds)
        {
            // Any user may hold one of these regions directly or through a parent region.
            _cacheManager.GetCache(CacheName).Clear();
        }

        public void RefreshUserPermission(long? userId = null)
        {
            var cache = _cacheManager.GetCache(CacheName);
            // With a user id, only that user's entry under the current session tenant is removed;
            // without one, the whole cache is cleared.
            if (userId.HasValue)
            {
                cache.Remove($"{_abpSession.TenantId}-{userId.Value}");
            }
            else
            {
                cache.Clear();
            }
        }

        private async Task<UserPermissionInfo> BuildUserPermissionAsync(long userId)
        {
            var fullAccessRegionId = await GetFullAccessRegionIdAsync();
            // Permission maps store the user id in the int PrimaryId, so the long userId is cast
            // to int for the comparison.
            var mappedRegionIds = _regionMapRepository.GetAll()
                .Where(m => m.MapType == RegionMapType.Permission && m.PrimaryId == (int)userId)
                .Select(m => m.RegionId)
                .ToList();

            var info = new UserPermissionInfo
            {
                FullAccess = fullAccessRegionId > 0 && mappedRegionIds.Contains(fullAccessRegionId),
                RegionIds = new List<int>()
            };

            // A full access user keeps an empty RegionIds; GetAllowedRegionIdsOfUserAsync fills in
            // every region at call time.
            if (!info.FullAccess)
            {
                foreach (var regionId in mappedRegionIds.Distinct())
                {
                    info.RegionIds.Add(regionId);
                }

                // Sub-regions are added after the directly mapped regions, and ids already listed
                // are skipped. Example: maps to regions 4 and 7, with 7 a sub-region of 4 and 9 a
                // sub-region of 7, give [4, 7, 9].
                foreach (var regionId in mappedRegionIds.Distinct())
                {
                    foreach (var subRegionId in await GetSubRegionsAsync(regionId, true))
                    {
                        if (!info.RegionIds.Contains(subRegionId))
                        {
                            info.RegionIds.Add(subRegionId);
                        }
                    }
                }
            }

            return info;
        }

        private async Task<List<int>> GetAllowedRegionIdsOfUserAsync(long userId)
        {
            // Goes through the cache, so the answer reflects the cached state until a Refresh
            // call.
            var info = await GetUserLoginPermissionAsync(userId);
            if (info.FullAccess)
            {
                // Full access becomes every region the repository returns for the current tenant
                // at call time; this list itself is not cached.
                return _regionRepository.GetAll().Select(r => r.Id).ToList();
            }

            // Returns a copy, so callers can change the list without altering the cached
            // RegionIds.
            return info.RegionIds.ToList();
        }
    }
}
