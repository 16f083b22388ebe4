using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The event service of the event host: receives the controllers' change-of-state events
    /// and handles them (implemented by EventService).
    /// </summary>
    public interface IEventService
    {
        Task RunAsync();
    }
}
