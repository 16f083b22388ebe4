/*
 * Retrieves floor configs through the name-only path using the floor header, but leaves the
 * requesting list empty instead of building one.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{    
    [Config(DeviceType.Floor)]
    internal class RetrieveFloorConfig : RetrieveNameOnlyConfig
    {
        public RetrieveFloorConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.UserFloorConfig;
        }

        protected override void BuildRequestingList() =>
            _requestList.Clear();
    }
}
