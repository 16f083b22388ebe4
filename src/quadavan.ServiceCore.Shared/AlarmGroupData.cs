/*
 * Plain settable data holder for one alarm group: a text word, area and area group bytes, 32-bit
 * flags and menus values, an optional timezone number and an alternate group number.
 */
using quadavan.ServiceCore.Shared;
namespace quadavan.ServiceCore.Shared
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
