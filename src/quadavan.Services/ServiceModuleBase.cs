/*
 * Base for service modules. Subclasses implement RunAsync, and RaiseEventAsync builds an event for
 * a device uid with TenantId 1 and an optional reason in OtherInfo, then queues it through
 * EventServiceClient.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    internal abstract class ServiceModuleBase
    {
        public abstract Task RunAsync();

        protected Task RaiseEventAsync(string uid, EventCode eventCode, string reason = null)
        {
            EventCosInfo eventCosInfo = new EventCosInfo
            {
                DeviceUid = uid,
                EventCode = eventCode,
                TenantId = 1,
                EventInfoData = new EventInfoData()
                {
                    OtherInfo = reason
                },
            };

            // For cardholder uids, the device number is also stored as CardHolderId.
            if (UidHelper.GetDeviceType(uid) == DeviceType.Cardholder)
            {
                eventCosInfo.CardHolderId = UidHelper.GetDeviceNumber(uid);
            }
            return EventServiceClient.AddEventToQueue(eventCosInfo);
        }
    }
}
