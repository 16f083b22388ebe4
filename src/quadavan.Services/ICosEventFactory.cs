/*
 * Contract for getting the COS event handler for a COS type and worker id.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Model;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface ICosEventFactory
    {
        IEventCosHandler GetEventCosHandler(CosType cosType, int workerId);

    }
}
