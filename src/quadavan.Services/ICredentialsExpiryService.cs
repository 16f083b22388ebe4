/*
 * Contract for a credentials expiry service that asynchronously processes an EventCosInfo activity
 * event.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    public interface ICredentialsExpiryService : ILordaVoService
    {
        Task ProcessActivityEvent(EventCosInfo eventCosInfo);
    }
}
