/*
 * Sends the entity name only when the panel model is RetailIxridexEncrypted; for every other model
 * it skips the send and reports NoError.
 */
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.SendConfig
{
    class SendDiscoveryEntityName : SendBaseConfig
    {
        public SendDiscoveryEntityName(ICommsConnection commsConnection)
             : base(commsConnection)
        {
        }

        protected override Task<ErrorCode> SendEntityNameAsync(string deviceUid, string name)
        {
            // Only send for encrypted retail model for now
            if (_nodeType == PanelModel.RetailIxridexEncrypted)
            {
                return base.SendEntityNameAsync(deviceUid, name);
            };

            return Task.FromResult(ErrorCode.NoError);
        }
    }
}
