/*
 * Sets, clears and tests single bits in a 32-bit unsigned flag word, returning the new word
 * instead of changing any shared state.
 */
namespace quadavan.ServiceCore.Shared;

public class BitUtils
{
    public static uint UpdateBit(uint currentFlags, int bitPosition, bool cond)
    {
        if (cond)
        {
            // C# masks a uint shift count to its low five bits, so a position of 32 acts as bit 0.
            currentFlags |= (uint)1 << bitPosition;
        }
        else
        {
            currentFlags &= ~((uint)1 << bitPosition);
        }
        return currentFlags;
    }
    public static bool TestBit(uint currentFlags, int bitPosition)
    {
        return (currentFlags & ((uint)1 << bitPosition)) != 0;
    }
}
