/*
 * Retrieves floor names only, using the floor header, and overrides BuildRequestingList so the
 * request list is emptied instead of filled.
 */
namespace quadavan.Services.RetrieveConfig;

using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

[Config(DeviceType.Floor)]
class RetrieveFloorConfig : RetrieveNameOnlyConfig
{
    public RetrieveFloorConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.FLOOR_CFG;
    }

    protected override void BuildRequestingList()
    {
        // Nothing is added back, so the list stays empty for floors.
        _requestList.Clear();
    }
}
