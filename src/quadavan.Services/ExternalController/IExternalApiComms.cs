/*
 * Sends typed ApiMessage values to the controller named by ControllerId and returns each reply as
 * a string.
 */
using System.Threading.Tasks;
using quadavan.ExternalApiDtos;

namespace quadavan.ExternalController
{
    public interface IExternalApiComms
    {
        int ControllerId { get; }
        Task<string> SendApiMessageAsync<TValue>(ApiMessage<TValue> value);
        void CancelTask();
    }
}
