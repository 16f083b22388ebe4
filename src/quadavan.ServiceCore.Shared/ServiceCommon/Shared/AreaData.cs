/*
 * Settings for one area: entry, exit and access times as ints, an account code and a perimeter
 * area number. The E_-prefixed short fields cover access, unsealed, isolate, alarms, exit, entry,
 * warning, camera, pre-alarm and siren. OutTZ and PreferredCamera are nullable, so unset is
 * distinct from zero.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AreaData
    {
        public int EntryTime { get; set; }
        public int ExitTime { get; set; }


        public short E_Access { get; set; }

        public short E_Unsealed { get; set; }

        public short E_Isolate { get; set; }

        public short E_SecureAlarm { get; set; }

        public short E_AccessAlarm { get; set; }

        public short E_LocalAlarm { get; set; }

        public short E_Exit { get; set; }

        public short E_Entry { get; set; }

        public short E_Warning { get; set; }

        public short E_Camera { get; set; }

        public short E_PreAlarm { get; set; }

        public short E_Siren { get; set; }

        public short? OutTZ { get; set; }

        public int AccessTime { get; set; }

        public int AccountCode { get; set; }


        public int PerimeterArea { get; set; }

        public byte? PreferredCamera { get; set; }
    }
}
