/*
 * Entity-name writes and deletes reach the controller only when the node is a TC3000 panel model.
 * For every other node type, both calls return an already completed NoError task and send nothing.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    class SendDiscoveryEntityName : SendBaseConfig
    {
        public SendDiscoveryEntityName(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<ErrorCode> SendEntityNameAsync(string deviceUid, string name)
        {
            // The other models skip the send but still report success, so callers carry on as if
            // the name had been written or removed.
            if (_nodeType == PanelModel.PanelModelTC3000)
                return base.SendEntityNameAsync(deviceUid, name);
            return Task.FromResult(ErrorCode.NoError);
        }

        protected override Task<ErrorCode> DeleteEntityNameAsync(string deviceUid)
        {
            if (_nodeType == PanelModel.PanelModelTC3000)
                return base.DeleteEntityNameAsync(deviceUid);
            return Task.FromResult(ErrorCode.NoError);
        }
    }
}
