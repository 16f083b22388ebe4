/*
 * Contract for an automation service that asynchronously processes an EventCosInfo activity event.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    public interface IAutomationActivityService : ILordaVoService
    {
        Task ProcessActivityEvent(EventCosInfo eventCosInfo);
    }
}
