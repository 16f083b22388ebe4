/*
 * Input carrying only a SettingScopes value for the default timezone.
 */
using Abp.Configuration;

namespace quadavan.Timing.Dto
{
    public class GetTimezonesInput
    {
        public SettingScopes DefaultTimezoneScope { get; set; }
    }
}
