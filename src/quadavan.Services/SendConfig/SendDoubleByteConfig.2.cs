/*
 * Sends NAC base configuration whose records are two bytes long; every other behavior is inherited
 * from SendNacBaseConfig.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.SendConfig
{
    class SendDoubleByteConfig : SendNacBaseConfig
    {
        public SendDoubleByteConfig(ICommsConnection commsConnection)
           : base(commsConnection)
        {
        }

        protected override int GetRecordLength()
        {
            return 2;
        }
    }
}
