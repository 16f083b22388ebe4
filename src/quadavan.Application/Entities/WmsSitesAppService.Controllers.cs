using System.Linq;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsSitesAppService
    {
        /// <summary>
        /// The devices of the type that the site lists offer (the assigned list shows them with their site,
        /// the unassigned one those without a site): those whose name holds the filter (or search key), and
        /// with OnlySelected the ones picked (OnlySelectedIds).
        /// </summary>
        private static IQueryable<Device> GetDevicesAssignedQuery(IRepository<Device> deviceRepository, ListCommonInput input, DeviceType deviceType)
        {
            var filter = input.Filter.IsNullOrWhiteSpace() ? input.SearchKey : input.Filter;
            return deviceRepository.GetAll()
                .Where(x => x.Type == deviceType)
                .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Name.Contains(filter))
                .WhereIf(input.OnlySelected && input.OnlySelectedIds != null, x => input.OnlySelectedIds.Contains(x.Id));
        }
    }
}
