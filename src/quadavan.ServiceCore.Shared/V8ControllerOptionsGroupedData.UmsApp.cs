/*
 * Plain data holders for one controller's UMS app options. V8ControllerOptionsGroupedData holds
 * one timing, one intrusion and one system options object, plus a list of reader options. The
 * intrusion options hold a list of sensor options. None of these classes has any logic, and the
 * timing options class has no members, so any meaning of the values depends on the code that fills
 * and reads them.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// The UMS app options a controller's conversion carries over (timing, intrusion, system and
    /// reader options).
    /// </summary>
    public partial class V8ControllerOptionsGroupedData
    {
        /// <summary>
        /// These three option objects have no initializer, so each is null on a new instance until
        /// it is assigned.
        /// </summary>
        public UMSAppTimingOptionsData TimingOptionsData { get; set; }
        public UMSAppIntrusionOptionsData IntrusionOptionsData { get; set; }
        public UMSAppSystemOptionsData SystemOptionsData { get; set; }
        /// <summary>
        /// Readers also has no initializer and stays null until it is set. Unlike
        /// IntrusionOptionsData.Sensors, a reader must check it for null before iterating.
        /// </summary>
        public IList<UMSAppReaderOptionsData> Readers { get; set; }
    }

    /// <summary>The stored timing options (config SubType UMSAPP_TIMING_OPTIONS).</summary>
    public class UMSAppTimingOptionsData
    {
    }

    public class UMSAppIntrusionOptionsData
    {
        /// <summary>
        /// Sensors starts as an empty list, so it can be enumerated or added to without a null
        /// check. The setter can still replace it with null.
        /// </summary>
        public IList<UMSAppSensorOptionsData> Sensors { get; set; } = new List<UMSAppSensorOptionsData>();
    }

    public class UMSAppSensorOptionsData
    {
        /// <summary>
        /// Each sensor value is a ushort, which holds 0 through 65535.
        /// </summary>
        public ushort TamperOn { get; set; }
        public ushort TamperOff { get; set; }
        public ushort InputOn { get; set; }
        public ushort InputOff { get; set; }
        public ushort Tol { get; set; }
    }

    public class UMSAppSystemOptionsData
    {
        public byte TuriEvent { get; set; }
        public ushort HBeatPeriod { get; set; }
        public ushort AccessTimerOS { get; set; }
    }

    /// <summary>A reader's timers and the schedules (timezones) of its functions.</summary>
    public class UMSAppReaderOptionsData
    {
        /// <summary>
        /// Timers are ushort (0–65535), while the Sched fields below are byte (0–255). A schedule
        /// number above 255 cannot be stored in them.
        /// </summary>
        public ushort TimerAcc { get; set; }
        public ushort TimerARW { get; set; }
        public ushort TimerDis { get; set; }
        public ushort TimerDSM { get; set; }
        public ushort TimerHeldO { get; set; }
        public ushort TimerLED { get; set; }
        public ushort TimerLG { get; set; }
        public ushort TimerNRW { get; set; }
        public ushort TimerObut { get; set; }
        public ushort TimerTZ { get; set; }
        public ushort TimerUL { get; set; }
        public ushort TimerVT { get; set; }
        public ushort TimerWaitO { get; set; }
        public ushort TimerWakeUp { get; set; }

        public byte SchedARW { get; set; }
        public byte SchedBLK { get; set; }
        public byte SchedDIS { get; set; }
        public byte SchedDSM { get; set; }
        public byte SchedDueO { get; set; }
        public byte SchedED { get; set; }
        public byte SchedEZ { get; set; }
        public byte SchedFTU { get; set; }
        public byte SchedHD { get; set; }
        public byte SchedHE { get; set; }
        public byte SchedLG { get; set; }
        public byte SchedND { get; set; }
        public byte SchedPV { get; set; }
        public byte SchedPW { get; set; }
        public byte SchedREL { get; set; }
        public byte SchedTA { get; set; }
        public byte SchedTP { get; set; }
        public byte SchedTZ { get; set; }
        public byte SchedUTL { get; set; }
        public byte SchedVT { get; set; }
        public byte SchedWKB { get; set; }
    }
}
