/*
 * Pairs a start and end day and month, with no year, with an integer Correction; nothing here
 * checks the dates.
 */
namespace quadavan.ServiceCore.Shared
{
    public class ClockCorrectionData
    {
        public byte StartDay { get; set; }
        public byte StartMonth { get; set; }
        public byte EndDay { get; set; }
        public byte EndMonth { get; set; }
        public int Correction { get; set; }

    }
}
