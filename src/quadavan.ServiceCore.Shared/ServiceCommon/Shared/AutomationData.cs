/*
 * One automation entry held as raw bytes: E_Trigger and E_Output, control flags, a ramp rate with
 * up and down levels, and a ushort StayOnFor time. It also holds timezones that disable or
 * activate the trigger, event flag levels, and protocol, bus, group, app and Ras numbers.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AutomationData
    {
        public byte E_Trigger { get; set; }
        public byte ControlFlags { get; set; }

        public byte RampRate { get; set; }

        public byte RampDownToLevel { get; set; }

        public byte RampUpToLevel { get; set; }

        public ushort StayOnFor { get; set; }

        public byte TZToDisableTrigger { get; set; }

        public byte TZToActivateTrigger { get; set; }

        public byte E_Output { get; set; }

        public byte ResetEventFlagAtLevel { get; set; }

        public byte SetEventFlagAtLevel { get; set; }

        public byte ProtocolForZone { get; set; }

        public byte BusNumber { get; set; }

        public byte GroupNumber { get; set; }

        public byte AppNumber { get; set; }

        public byte RasNumber { get; set; }
    }
}
