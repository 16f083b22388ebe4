namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(MELLALIOMapType) is Cardholder, so an unset value reads as Cardholder.
    /// </summary>
    public enum MELLALIOMapType
    {
        Cardholder = 0,
        UAG = 1,
        // Named by the callers (values chosen here).
        AccessControllerGroup = 2,
        CardHolderMELLALIO = 3,
        MELLALIO = 4,
        MELLALIOToOperator = 5,
        MellalioToCardHolder = 6,
        MellalioToUag = 7,
        Personnel = 8,
        User = 9,
        card = 11,
        finger = 12,
        ControllerAccessGroup = 13,
        // Other spellings of the members above, named by the callers.
        CardHolder = Cardholder,
        CardholderMELLALIO = CardHolderMELLALIO,
        Uags = UAG,
        UserAccessGroup = UAG,
    }
}
