/*
 * Contract for a cardholder service that asynchronously processes an EventCosInfo activity event.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    public interface ICardholderActivityService : ILordaVoService
    {

        Task ProcessActivityEvent(EventCosInfo eventCosInfo);
    }
}
