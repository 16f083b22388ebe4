using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore;

public class ComputerCategoryJson
{
    public DeviceType DeviceType { get; set; }
    public string Permission { get; set; }
    public IList<CommandActionJson> CommandList { get; set; }
    public IList<CCatEventInfo> EventList { get; set; }
}

/// <summary>
/// ActionExpiredTicks: 3,000,000,000 ticks of 100 ns each is 300 s, the five minutes stated.
/// </summary>
public class ServiceConsts
{
    /// <summary>
    /// Message is considered expired after 5 minutes
    /// </summary>
    public const long ActionExpiredTicks = 3L * 1000 * 1000000;

    // added for the comms config code: the 30-character device names panels keep
    public const int THIRTY_NAME = 30;
}
