/*
 * Card data formats numbered by position, RawData 0 through Verex40 at 15. Reordering the members
 * renumbers them.
 */
namespace quadavan.ServiceCommon
{
    public enum CardTechnology
    {
        RawData,
        Tecom27,
        Wiegand26,
        Hughes34,
        HIDCorporate1K35,
        HID37,
        K32,
        C36,
        IndalaAsc26,
        IndalaAsc27,
        Wiegand32,
        Wiegand27,
        HIDCorporate1K48,
        HIDISCS38,
        Verex36,
        Verex40
    }
}
