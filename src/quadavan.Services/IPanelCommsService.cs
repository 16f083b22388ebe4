using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The panel communications service of the comms host: keeps the controller connections and
    /// serves the panel requests queue (implemented by PanelService).
    /// </summary>
    public interface IPanelCommsService
    {
        Task RunAsync();
    }
}
