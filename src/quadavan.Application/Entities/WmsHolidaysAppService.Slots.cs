using System.Linq;
using System.Threading.Tasks;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsHolidaysAppService
    {
        /// <summary>
        /// The lowest holiday record number from 1 to the controller's holiday limit that no holiday link of the
        /// controller uses (the links GetControllerHolidays lists); -1 when every slot is taken.
        /// </summary>
        protected override async Task<int> GetNextAvailableNumber(quadavanDbContext db, int controllerId)
        {
            var used = await (from link in db.TimezoneHolidayLinks
                              join dev in db.Devices on link.DeviceId equals dev.Id
                              where link.ControllerId == controllerId && dev.Type == DeviceType.WIEGAND_PROTOCOL
                              select link.RecordNo).ToListAsync();
            var max = await GetHolidayLimitAsync(controllerId);

            for (var i = 1; i <= max; i++)
            {
                if (!used.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// After a batch delete's unit of work completes: the queued panel config messages go out (when any
        /// were queued), then the audit log, as the time zone batch delete does.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }

            await SendAuditLog();
        }
    }
}
