using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract partial class quadavanHolidaysTimezonesCommonList
    {
        /// <summary>
        /// The holidays of the controller: result[0] those not linked to the time zone of the given links, result[1]
        /// those linked to it (a holiday's parent is the time zone it is linked to, UmsControllerCreateEditDelete).
        /// </summary>
        protected async Task BaseGetAvailableHolidayList(List<TimezoneHolidayLink> timezoneLinks, List<ListItem>[] result, int controllerId)
        {
            var timezoneIds = timezoneLinks.Select(x => x.DeviceId).ToList();
            var holidays = await (from link in _tzLinkRepository.GetAll()
                                  join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                  where link.ControllerId == controllerId && dev.Type == DeviceType.Holidays
                                  select dev).ToListAsync();

            result[0] = holidays.Where(x => x.ParentId == null || !timezoneIds.Contains(x.ParentId.Value)).Select(x => new ListItem { Id = x.Id }).ToList();
            result[1] = holidays.Where(x => x.ParentId != null && timezoneIds.Contains(x.ParentId.Value)).Select(x => new ListItem { Id = x.Id, Checked = true }).ToList();
        }

        /// <summary>
        /// The holidays or time zones (_deviceType) for the controller initListDto.RecordId: result[0] those it does
        /// not hold, result[1] those it holds (a time zone/holiday link to it).
        /// </summary>
        protected async Task<List<TreeListItem>[]> BaseGetAvailableTimezone(InitListDto initListDto)
        {
            var linked = _tzLinkRepository.GetAll().Where(link => link.ControllerId == initListDto.RecordId).Select(link => link.DeviceId);
            var devices = await _deviceRepository.GetAll()
                .Where(dev => dev.Type == _deviceType)
                .Select(dev => new TreeListItem { Id = dev.Id, Name = dev.Name, Checked = linked.Contains(dev.Id) })
                .ToListAsync();

            return new[] { devices.Where(x => !x.Checked).ToList(), devices.Where(x => x.Checked).ToList() };
        }
    }

    /// <summary>
    /// A named row of a list, with its checkbox state.
    /// </summary>
    public class TreeListItem : ListItem
    {
        public string Name { get; set; }
    }
}
