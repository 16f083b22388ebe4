/*
 * Restricts entity-name retrieval for discovery to nano panels: for any other controller model,
 * RetrieveEntityName returns ErrorCode.None without calling the base retrieval.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    //Admin> Configure Discovery > Entity Names
    class RetrieveDiscoveryEntityName : RetrieveCommonConfig
    {
        public RetrieveDiscoveryEntityName(ICommsConnection commsConnection) : base(commsConnection)
        {

        }
        protected override Task<ErrorCode> RetrieveEntityName(GalbevexProtocol.Header header)
        {
            if (_controllerData.Model == PanelModel.nano)
            {
                return base.RetrieveEntityName(header);
            }

            return Task.FromResult(ErrorCode.None);
        }
    }
}
