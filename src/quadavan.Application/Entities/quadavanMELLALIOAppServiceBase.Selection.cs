using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract partial class quadavanMELLALIOAppServiceBase<TView>
    {
        /// <summary>
        /// The regions, whose names the access group listing's filter also matches (set by property
        /// injection).
        /// </summary>
        public IRepository<Region> RegionRepository { get; set; }

        /// <summary>
        /// The ids the current operator holds in the custom map of the given type (ItemId of the
        /// operator's rows).
        /// </summary>
        protected async Task<List<int>> GetCurrentSelected(int mapType)
        {
            var userId = (int)AbpSession.GetUserId();
            return await _customMapRepository.GetAll()
                .Where(x => x.MapType == (MappingType)mapType && x.PrimaryId == userId)
                .Select(x => x.ItemId)
                .ToListAsync();
        }
    }
}
