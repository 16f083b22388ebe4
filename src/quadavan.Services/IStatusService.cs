using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    /// <summary>
    /// Provides method to for external clients to report device update status and for external clients 
    /// to obtain specific device's status
    /// </summary>
    public interface IStatusService 
    {
        
        /// <summary>
        /// Takes a status message from an external client and records the device status it reports.
        /// </summary>
        Task UpdateStatusAsync(StatusInfoMsg statusInfoMsg);

        Task UpdateStatus(ServiceCore.IStatusInfo statusInfo);

        /// <summary>
        /// Returns the status event codes held for the device with this uid.
        /// </summary>
        Task<List<EventCode>> GetDeviceStatusAsync(string deviceUid);
    }
}
