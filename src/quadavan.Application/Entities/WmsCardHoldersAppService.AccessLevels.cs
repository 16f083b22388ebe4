using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>The primary ids (card holders or cards) that the current user's access groups reach.</summary>
    public class UserAccessLevelInfo
    {
        public List<int> ControllerAccessLevelIds { get; set; }
    }

    public partial class WmsCardHoldersAppService
    {
        /// <summary>The unit of work's database context.</summary>
        private quadavanDbContext Context => CurrentUnitOfWork.GetDbContext<quadavanDbContext>();

        /// <summary>A setting read as a number; a setting without a value, or not a number, gives the default.</summary>
        private async Task<int> GetSettingValueForIntWithDefault(string name, string defaultValue)
        {
            var value = await SettingManager.GetSettingValueAsync(name);
            return int.TryParse(string.IsNullOrEmpty(value) ? defaultValue : value, out var number) ? number : int.Parse(defaultValue);
        }

        /// <summary>
        /// The ids of the card holders (or of their cards) that are assigned to any controller access group.
        /// </summary>
        private async Task<List<int>> GetAllPrimaryAccessLevelsAssingedAsync(UserMELLALIOType type)
        {
            return await GetPrimaryIdsOfAccessGroups(_mellalioRepository.GetAll(), type).ToListAsync();
        }

        /// <summary>
        /// The ids of the card holders (or of their cards) assigned to the access groups of the regions
        /// the current user may see; a user with full access sees every access group.
        /// </summary>
        private async Task<UserAccessLevelInfo> GetCurrentUserPermissionInfo(UserMELLALIOType type)
        {
            var permission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var regionIds = permission.RegionIds ?? new List<int>();
            var groups = _mellalioRepository.GetAll()
                .Where(g => permission.FullAccess || (g.RegionId.HasValue && regionIds.Contains(g.RegionId.Value)));

            return new UserAccessLevelInfo { ControllerAccessLevelIds = await GetPrimaryIdsOfAccessGroups(groups, type).ToListAsync() };
        }

        private IQueryable<int> GetPrimaryIdsOfAccessGroups(IQueryable<ControllerAccessGroup> groups, UserMELLALIOType type)
        {
            var cardHolderIds = (from map in _mellalioMapRepository.GetAll()
                                 join g in groups on map.MELLALIOId equals g.Id
                                 where map.MapType == MELLALIOMapType.CardHolder
                                 select map.PrimaryId).Distinct();

            return type == UserMELLALIOType.CardHolderMELLALIOType
                ? cardHolderIds
                : _credentialRepository.GetAll()
                    .Where(c => c.CardHolderId.HasValue && cardHolderIds.Contains(c.CardHolderId.Value))
                    .Select(c => c.Id);
        }
    }
}
