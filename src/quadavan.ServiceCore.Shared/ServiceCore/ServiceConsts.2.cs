/*
 * Holds a tick constant; 3000000000 exceeds Int32.MaxValue, so it must be long.
 */
namespace quadavan.ServiceCore
{
    public class ServiceConsts
    {
        public const long ActionExpiredTicks = 3000000000;
    }
}
