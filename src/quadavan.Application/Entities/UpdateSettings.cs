/*
 * Holds a Uid string together with one ProgrammerSettings value, both settable.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    internal class UpdateSettings
    {
        public string Uid { get; set; }
        public ProgrammerSettings ProgrammerSetting { get; set; }
    }
}
