/*
 * Contract for a worker started with a server id plus record and processing limits; Run returns
 * nothing.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using System;
using System.Collections.Concurrent;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Messages;

namespace quadavan.ServiceCore
{
    public interface IEventCosWorker
    {
        void Run(Int32 serverId, Int32 recordLimit, Int32 processLimit);
    }
}
