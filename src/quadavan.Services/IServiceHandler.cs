/*
 * Declares a handler that takes a raw request payload and asynchronously returns a string
 * response.
 */
using System.Threading.Tasks;

namespace quadavan.Services
{
    public interface IServiceHandler
    {
        Task<string> HandleServiceRequestAsync(byte[] payload);
    }
}
