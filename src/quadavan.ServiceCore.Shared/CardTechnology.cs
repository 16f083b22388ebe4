namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Digits in member names are not their values; for example, Wiegand26 is 2.
    /// default(CardTechnology) is RawData.
    /// </summary>
    public enum CardTechnology
    {
        RawData = 0,
        Tecom27 = 1,
        Wiegand26 = 2,
        Hughes34 = 3,
        HIDCorporate1K35 = 4,
        HID37 = 5,
        K32 = 6,
        C36 = 7,
        IndalaAsc26 = 8,
        IndalaAsc27 = 9,
        Wiegand32 = 10,
        Wiegand27 = 11,
        HIDCorporate1K48 = 12,
        HIDISCS38 = 13,
        Verex36 = 14,
        Verex40 = 15,
        PinOnly = 16,
        // Named by the callers (values chosen here).
        NotDefined = 17,
        Wiegand = 18,
        // Named by the callers (value chosen here): a credential group whose card data is custom.
        CUSTOM = 19,
    }
}
