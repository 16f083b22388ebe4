using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// Lists the holiday records of the controller that holds the timezone named by TimezoneUid
        /// (a controller record links each holiday or timezone to it: TimezoneHolidayLink). The
        /// timezone record must exist on that controller.
        /// </summary>
        private async Task<PagedResultDto<DeviceDto>> GetHolidayDevicesInfo(GetWmsDevicesInput input)
        {
            Check.NotNull(input.TimezoneUid, nameof(input.TimezoneUid));
            var ctrlid = UidHelper.GetControllerId(input.TimezoneUid);
            var tzrecordno = UidHelper.GetDeviceNumber(input.TimezoneUid);
            var tzLink = await (from link in _tzLinkRepository.GetAll()
                                join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                where link.ControllerId == ctrlid && link.RecordNo == tzrecordno && dev.Type == DeviceType.Timezone
                                select link).FirstOrDefaultAsync();
            if (tzLink == null)
            {
                throw new UserFriendlyException(8, L("InvalidHolidayTimezone"));
            }

            var output = await (from link in _tzLinkRepository.GetAll()
                                join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                where link.ControllerId == ctrlid && dev.Type == DeviceType.Holidays
                                orderby link.RecordNo
                                select new DeviceDto { Type = DeviceType.Holiday, RecordNo = link.RecordNo, Name = link.Name }).ToListAsync();
            return new PagedResultDto<DeviceDto>(output.Count, output.AsQueryable().PageBy(input).ToList());
        }

        /// <summary>
        /// The reverse of the holiday listing: the timezone records of the controller that holds the
        /// holiday named by HolidayUid, each as a Door-typed row whose RecordNo and Address are the
        /// timezone's record number.
        /// </summary>
        private async Task<PagedResultDto<DeviceDto>> GetTimezoneDevicesInfo(GetWmsDevicesInput input)
        {
            Check.NotNull(input.HolidayUid, nameof(input.HolidayUid));
            var ctrlid = UidHelper.GetControllerId(input.HolidayUid);
            var output = await (from link in _tzLinkRepository.GetAll()
                                join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                where link.ControllerId == ctrlid && dev.Type == DeviceType.Timezone
                                orderby link.RecordNo
                                select new DeviceDto { Type = DeviceType.Door, RecordNo = link.RecordNo, Name = link.Name, Address = link.RecordNo, ParentId = link.ControllerId }).ToListAsync();
            return new PagedResultDto<DeviceDto>(output.Count, output.AsQueryable().PageBy(input).ToList());
        }
    }
}
