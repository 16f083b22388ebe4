using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// Obtain the operational class for CosType based on provided input parameter
    /// </summary>
    public interface ICosEventFactory
    {
        /// <summary>
        /// Obtain the operational class for CosType
        /// </summary>
        IEventCosHandler GetEventCosHandler(CosType cosType);
    }
}
