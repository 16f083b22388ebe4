/*
 * Groups ten panel option sections into one object; every section is a nullable reference, so a
 * payload can carry any subset of them and the absent ones stay null.
 */
namespace quadavan.ServiceCore.Shared
{
    public class AllPanelOptionsData
    {
        public AutoResetData? AutoReset { get; set; }

        public BatteryTestData? AutBatteryTest { get; set; }

        public ClockCorrectionData? ClockCorrection { get; set; }

        public CustomRasDisplayData? CustomRasDisplay { get; set; }

        public NextServiceData? NextService { get; set; }

        public SummaryEventFlagsData? SummaryEventFlags { get; set; }

        public SystemOptionsData? SystemOptions { get; set; }

        public TimersData? Timers { get; set; }

        public VaultAreaData? VaultArea { get; set; }

        public UltraSyncOptionsData? UltraSyncOptions { get; set; }
    }
}
