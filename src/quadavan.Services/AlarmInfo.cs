/*
 * Extends the alarm info message with an integer Id and AlarmData string.
 */
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    internal class AlarmInfo : AlarmInfoMsg
    {
        public int Id { get; set; }
        public string AlarmData { get; set; }

        public AlarmInfo() { }
    }
}
