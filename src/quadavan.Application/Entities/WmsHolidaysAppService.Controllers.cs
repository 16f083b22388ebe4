using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Microsoft.AspNetCore.Mvc;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsHolidaysAppService
    {
        /// <summary>
        /// Per controller (the one given, or all), how many holidays it holds: GetControllerUsageDtosAsync.
        /// </summary>
        public Task<IList<ControllerDeviceUsageDto>> GetAllControllerHolidays(EntityDto<int?> input)
        {
            return GetControllerUsageDtosAsync(input);
        }

        /// <summary>
        /// Assigns the holiday to the controllers selected in the list set up by InitialiseList; false when a
        /// selected controller has no free holiday slot (the others still get it, after the unit of work).
        /// </summary>
        [HttpPost]
        public async Task<bool> UpdateAssignedController(int holidayId)
        {
            _holidayId = holidayId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            return await AssignSelectedItems(holidayId, DeviceType.Controller);
        }
    }
}
