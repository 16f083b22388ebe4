/*
 * Contract for timezone lookups: list timezones as name-value pairs, or as combobox items, each
 * filtered by its own input type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using quadavan.Timing.Dto;

namespace quadavan.Timing
{
    public interface ITimingAppService : IApplicationService, ITransientDependency
    {
        Task<ListResultDto<NameValueDto>> GetTimezones(GetTimezonesInput input);

        Task<List<ComboboxItemDto>> GetTimezoneComboboxItems(GetTimezoneComboboxItemsInput input);
    }
}
