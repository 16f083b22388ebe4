using System.Threading.Tasks;

namespace quadavan.Services
{
    /// <summary>
    /// The alarm service of the event host (implemented by AlarmService).
    /// </summary>
    public interface IAlarmService
    {
        Task RunAsync();
    }
}
