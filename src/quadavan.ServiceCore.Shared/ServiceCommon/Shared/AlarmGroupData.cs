/*
 * Alarm group settings: a text word, area and area-group links, 32-bit flag and menu words, a user
 * category byte, an optional timezone number and an alternate group number.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AlarmGroupData
    {
        public ushort TextWord { get; set; }

        public byte Area { get; set; }

        public byte AreaGroup { get; set; }

        public uint AlarmGroupFlags { get; set; }

        public byte UserCategories { get; set; }

        public uint Menus { get; set; }

        public byte? TimezoneNo { get; set; }

        public int AlternateAlarmGroup { get; set; }


    }
}
