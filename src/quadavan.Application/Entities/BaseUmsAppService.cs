using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Entities
{
    public static class BaseUmsAppService
    {
        /// <summary>
        /// The uids (Identity) of the devices of a site; none when the site does not exist.
        /// </summary>
        public static async Task<List<string>> FindAllSiteUidsAsync(int siteId, IRepository<Site> siteRepository, IRepository<Device> deviceRepository)
        {
            var site = await siteRepository.FirstOrDefaultAsync(siteId);
            if (site == null)
            {
                return new List<string>();
            }

            return await deviceRepository.GetAll()
                .Where(d => d.SiteId == site.Id && d.Identity != null)
                .Select(d => d.Identity)
                .ToListAsync();
        }
    }
}
