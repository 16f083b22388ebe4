using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    /// <summary>
    /// The regions an operator may see and act in: the regions mapped to the user, with their sub-regions, or
    /// every region when the user is mapped to the tenant's full access region.
    /// </summary>
    public interface IServicePermissionManager
    {
        Task<UserPermissionInfo> GetUserLoginPermissionAsync(long userId);

        /// <summary>Region ids of the session's user; every region of the tenant for full access.</summary>
        Task<List<int>> GetAllowedRegionIds(IAbpSession session);

        /// <summary>Region ids of the user when the user is granted <paramref name="permissionName"/>, else none.</summary>
        Task<List<int>> GetAllowedRegionsByFeatureAsync(string permissionName, long? userId);

        /// <summary>Id of the tenant's internal full access region, 0 when there is none.</summary>
        Task<int> GetFullAccessRegionIdAsync();

        Task<List<int>> GetSubRegionsAsync(int regionId, bool recursive);

        /// <summary>Forgets the cached permissions of every user, after the given regions changed.</summary>
        void RefreshRegionsPermission(IList<int> regionIds);

        /// <summary>Forgets the cached permissions of one user, or of every user when no user is given.</summary>
        void RefreshUserPermission(long? userId = null);
    }
}
