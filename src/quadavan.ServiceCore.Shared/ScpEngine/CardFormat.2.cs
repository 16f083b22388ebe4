/*
 * Assigns the card formats fixed integer codes: Galbevex27Bit is 0 and Wiegand26Bit is 1.
 */
namespace ScpEngine
{
    enum CardFormat
    {
        Galbevex27Bit = 0,
        Wiegand26Bit = 1,
    }
}
