/*
 * Sets, clears and tests single bits of a 32-bit flag word, where position 0 is the lowest bit.
 */
namespace quadavan.ServiceCommon.Helpers {
    public class BitUtils {
        /// <summary>
        /// Returns the updated value. The shift uses only the low five bits of bitPosition, so 32
        /// acts like 0. For example, flags 4 with bit 0 set gives 5.
        /// </summary>
        public static uint UpdateBit(uint currentFlags, int bitPosition, bool cond) {
            if (cond) {
                currentFlags = (uint)(currentFlags | (uint)(1 << bitPosition));
            } else {
                currentFlags = currentFlags & ~(uint)(1 << bitPosition);
            }

            return currentFlags;
        }

        public static bool TestBit(uint currentFlags, int bitPosition) {
            return ((int)currentFlags & (1 << bitPosition)) != 0;
        }
    }
}
