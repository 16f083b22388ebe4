using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    /// <summary>
    /// What the trigger list (GetAllQuery) reads besides the triggers: the event categories whose
    /// codes can trigger, and the regions whose name holds the filter.
    /// </summary>
    public partial class WmsAutomationTriggersAppService
    {
        private readonly IRepository<EventCategory> _eventCatRepository;

        private Task<List<Region>> GetFilteredRegions(GetAllWmsCommonsInput input)
        {
            return _regionRepository.GetAll().Where(r => r.Name.Contains(input.Filter)).ToListAsync();
        }
    }
}
