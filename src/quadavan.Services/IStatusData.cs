/*
 * Declares device status tracking keyed by device uid as lists of event codes. It covers updating
 * status while clearing given codes, clearing codes directly, reading the current codes and
 * listing all controllers as panel data.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared.Services;
using quadavan.ServiceCore;
using quadavan.Application.Shared;
using System.Security.Cryptography;
using IStatusInfo = quadavan.ServiceCore.Shared.IStatusInfo;

namespace quadavan.Services
{
    public interface IStatusData
    {
        void ClearDeviceStatus(string deviceUid, IList<EventCode> eventCodes);
        Task UpdateStatus(IStatusInfo statusInfo, IList<EventCode> clearEventCodes);
        Task<List<EventCode>> GetDeviceStatusAsync(string deviceUid);
        IList<PanelData> GetAllControllers();
    }

    
}
