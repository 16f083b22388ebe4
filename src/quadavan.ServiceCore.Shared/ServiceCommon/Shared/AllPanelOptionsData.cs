/*
 * Gathers every panel-wide option record in one object: auto reset, battery test, clock
 * correction, custom Ras display, next service, summary event flags, system options, timers, vault
 * area and UltraSync options. No property has an initializer, so any section left unset is null.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AllPanelOptionsData
    {
        public AutoResetData AutoReset { get; set; }

        public BatteryTestData AutBatteryTest { get; set; }

        public ClockCorrectionData ClockCorrection { get; set; }

        public CustomRasDisplayData CustomRasDisplay { get; set; }

        public NextServiceData NextService { get; set; }

        public SummaryEventFlagsData SummaryEventFlags { get; set; }

        public SystemOptionsData SystemOptions { get; set; }

        public TimersData Timers { get; set; }

        public VaultAreaData VaultArea { get; set; }

        public UltraSyncOptionsData UltraSyncOptions { get; set; }





    }
}
