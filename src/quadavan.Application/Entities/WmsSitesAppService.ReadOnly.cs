using System.Linq;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsSitesAppService
    {
        /// <summary>
        /// Whether the user's selection for deletion takes in a read-only (system default) site: in
        /// select-all mode every read-only site not taken out of the selection, otherwise a read-only
        /// site among the selected ones (the user's ListSelection rows, the ItemId 0 row being the
        /// select-all marker).
        /// </summary>
        private bool GetDeleteQueryReadOnlyTemplate(bool allSelected, int userId, IRepository<CustomMap> customMapRepository, IRepository<Site> siteRepository)
        {
            var selectionIds = customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId != 0)
                .Select(x => x.ItemId);

            return allSelected
                ? siteRepository.GetAll().Any(s => s.ReadOnly && !selectionIds.Contains(s.Id))
                : siteRepository.GetAll().Any(s => s.ReadOnly && selectionIds.Contains(s.Id));
        }
    }
}
