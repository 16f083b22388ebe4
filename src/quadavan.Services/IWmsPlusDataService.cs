using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The data service of the comms host, which answers the data queue (implemented by WmsPlusDataService).
    /// </summary>
    public interface IWmsPlusDataService
    {
        Task RunAsync();
    }
}
