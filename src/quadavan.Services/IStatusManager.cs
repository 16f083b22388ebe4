/*
 * Contract for applying status updates, from an IStatusInfo or a StatusInfoMsg, and for reading a
 * device's status codes by uid.
 */
using Abp.UI;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace quadavan.Services
{
    public interface IStatusManager
    {
        Task UpdateStatus(IStatusInfo statusInfo);
        Task UpdateStatusAsync(StatusInfoMsg statusInfoMsg);

        Task<List<EventCode>> GetDeviceStatusAsync( string deviceUid);
    }
}
