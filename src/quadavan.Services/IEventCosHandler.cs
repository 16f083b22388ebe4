/*
 * Contract that turns a controller's raw COS packet into EventCosInfo asynchronously.
 */
using System;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    public interface IEventCosHandler
    {
        Task<EventCosInfo> ParseCosInfoAsync(Int32 controllerId, Byte[] cosPacket);
    }
}
