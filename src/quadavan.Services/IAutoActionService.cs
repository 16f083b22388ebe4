using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The automation service of the event host (implemented by AutoActionService).
    /// </summary>
    public interface IAutoActionService
    {
        Task RunAsync();
    }
}
