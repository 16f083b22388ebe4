namespace quadavan.Services.RetrieveConfig;

using System.Threading.Tasks;

using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

// This class is to retrieve panel entity names only. Temperature entity name retrieval is only supported on
// discovery coz the panel doesn't save the temperature entity names in database
class RetrieveDiscoveryEntityName : RetrieveCommonConfig
{
    public RetrieveDiscoveryEntityName(ICommsConnection commsConnection)
        : base(commsConnection)
    { }

    protected override Task<ErrorCode> RetrieveEntityName(Header header)
    {
        // For now, the problem with this is if the device's entity name is removed in web, it won't be updated
        // during discovery when 0x9E is sent cause the name is not saved in db. However, it's better than
        // overwriting the name in UMS with empty string if it's removed on panel.
        if (_controllerData.Model == PanelModel.Gallagher)
            return base.RetrieveEntityName(header);       // Only retrieve entity names for Gallagher panels

        return Task.FromResult(ErrorCode.OK);
    }
}
