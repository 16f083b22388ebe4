/*
 * Database memory figures held as longs, with the usage percentage held as a byte, which ranges
 * from 0 to 255.
 */
namespace quadavan.Entities.Dtos
{
    public class ServerMemoryDto
    {
        public long DbTotalMemory { get; set; }
        public long DbUsedMemory { get; set; }
        public long DbFreeMemory { get; set; }
        public byte DbUsagePercentage { get; set; }
    }
}
