/*
 * Carries one controller's raw payload string together with its timezone id and event priority.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Messages;
public class CommsMsg
{
    public int ControllerId { get; set; }
    public string Payload { get; set; }

    public string TimezoneId { get; set; }
    public RawEventPriority EventPriority { get; set; }
}
