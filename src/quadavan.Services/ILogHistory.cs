/*
 * Declares history logging of an event from a display format resource key, status details and a
 * translated description, plus reading and clearing custom event categories.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages.Notify;

namespace quadavan.Services
{
    public interface ILogHistory
    {
        Task LogHistoryEventAsync(string DisplayFormatResx, EventCosInfo eventCosInfo, string translatedEventDescription);
        Task<CCatEventInfo> ReadCustomEventCatAsync(string deviceUid, EventCode eventCode);
        void ClearCustomEventCat(string ccatKey);
    }
}
