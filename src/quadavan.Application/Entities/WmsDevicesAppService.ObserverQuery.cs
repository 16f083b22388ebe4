using System.Linq;
using System.Linq.Dynamic.Core;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// Keeps the devices whose name, identity or description contains the filter text, under the
        /// parent the input names.
        /// </summary>
        private static IQueryable<DeviceDto> GetFilteredQuery(IQueryable<DeviceDto> query, GetWmsDevicesInput input)
        {
            return query
                .WhereIf(!input.Filter.IsNullOrEmpty(), p => p.Name.Contains(input.Filter) || p.Identity.Contains(input.Filter) || p.Description.Contains(input.Filter))
                .WhereIf(input.ParentIdFilter.HasValue, p => p.ParentId == input.ParentIdFilter);
        }

        /// <summary>
        /// Orders by the input's sorting (a Dynamic LINQ string), by name when none is given.
        /// </summary>
        private static IQueryable<DeviceDto> GetSortedFilteredQuery(IQueryable<DeviceDto> query, GetWmsDevicesInput input)
        {
            return query.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting);
        }
    }
}
