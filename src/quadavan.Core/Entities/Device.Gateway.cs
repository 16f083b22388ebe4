using System.ComponentModel.DataAnnotations.Schema;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class Device
    {
        /// <summary>Whether the device is a gateway (an embedded or a DGP gateway), and which.</summary>
        [NotMapped]
        public bool IsGateway => Type == DeviceType.EmbeddedGateway || Type == DeviceType.DgpGateway;

        [NotMapped]
        public DeviceType? GatewayType => IsGateway ? Type : null;
    }
}
