using System.Linq;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The ids an operator has ticked in a list (ListAppService keeps them as ListSelect rows of
    /// CustomMap: PrimaryId = operator, ItemId = record id; an ItemId 0 row means "all selected",
    /// and the other rows are then the records left out).
    /// </summary>
    public abstract partial class quadavanCommonListAppServiceBase
    {
        /// <summary>
        /// The selected devices of one device type. Services whose lists are not plain device lists
        /// override it.
        /// </summary>
        protected virtual IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            return GetMappingQueryIdTemplate(_allSelected, _userId, _customMapRepository,
                repo.GetAll().Where(d => d.Type == checkDeviceType));
        }

        /// <summary>
        /// The selected ids among the records of repo, as the operator's ListSelect rows give them.
        /// </summary>
        protected static IQueryable<int> GetMappingQueryIdTemplate<U>(bool allSelected, int userId,
            IRepository<CustomMap> customMapRepository, IRepository<U> repo)
            where U : class, IEntity<int>
        {
            return GetMappingQueryIdTemplate(allSelected, userId, customMapRepository, repo.GetAll());
        }

        private static IQueryable<int> GetMappingQueryIdTemplate<U>(bool allSelected, int userId,
            IRepository<CustomMap> customMapRepository, IQueryable<U> records)
            where U : class, IEntity<int>
        {
            var ticked = customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId != 0)
                .Select(x => x.ItemId);

            return allSelected
                ? records.Where(r => !ticked.Contains(r.Id)).Select(r => r.Id)
                : records.Where(r => ticked.Contains(r.Id)).Select(r => r.Id);
        }
    }
}
