/*
 * Modes a Nac device runs in, stored as short. Unknown (0) is the default, and None is another
 * name for it.
 */
namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Because the underlying type is short, casts to or from int narrow; every value from 0 to 35
    /// fits.
    /// </summary>
    public enum NacMode : short
    {
        Unknown = 0,
        Standard = 1,
        Extended_via_IP = 2,
        Direct = 3,
        Standard_8D = 4,
        Extended_8D_via_IP = 5,
        Standard_2D = 6,
        Extended_2D_via_IP = 7,
        // Named by the callers (values chosen here).
        AccessModule = 8,
        /// <summary>
        /// The members from 8 to 35 follow on from Extended_2D_via_IP (7). Renumbering any member
        /// changes which name a stored or transmitted value decodes to.
        /// </summary>
        Active = 9,
        Combined = 10,
        CombinedDoorAndLift = 11,
        CombinedLift = 12,
        DoorAndLift = 13,
        Enabled = 14,
        Invalid = 15,
        Mode0 = 16,
        Mode0FourDoor = 17,
        Mode2 = 18,
        Mode2Door4Floor = 19,
        Mode2Door4FloorLift = 20,
        Mode2Door4FloorLiftPanel = 21,
        Mode3 = 22,
        Mode4 = 23,
        Mode5 = 24,
        Mode7 = 25,
        NAC_MODE_NAC = 26,
        OFFLINE = 27,
        Online = 28,
        OpenCloseWithLED = 29,
        StandardMode1 = 30,
        StandardMode2 = 31,
        StandardMode5 = 32,
        Suprema = 33,
        ThreeReaders = 34,
        TwoReaders = 35,
        // Other spellings of the members above, named by the callers.
        None = Unknown,

    }
}
