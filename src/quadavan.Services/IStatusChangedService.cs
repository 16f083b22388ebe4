using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The device status service of the event host (implemented by StatusChangedService).
    /// </summary>
    public interface IStatusChangedService
    {
        Task RunAsync();
    }
}
