/*
 * Input with a default timezone setting scope and a selected timezone id.
 */
using Abp.Configuration;

namespace quadavan.Timing.Dto
{
    public class GetTimezoneComboboxItemsInput
    {
        public SettingScopes DefaultTimezoneScope;
        public string SelectedTimezoneId { get; set; }
    }
}
