/*
 * Holds a controller id paired with an expiry time in ticks.
 */
namespace quadavan.Services
{
    class ServiceModeData
    {
        public int ControllerId { get; set; }
        public long ExpiredTicks { get; set; }
    }
}
