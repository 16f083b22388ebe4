using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>Whose config rows a combined config takes: the gateway's own.</summary>
    public enum ConfigLevel
    {
        Gateway
    }

    public partial class WmsDevicesAppService
    {
        private partial class ConversionData
        {
            public Device DeviceObj { get; set; }
            public ConvertDeviceType TargetType { get; set; }
            public long UserId { get; set; }
            public V8ControllerOptionsGroupedData Timing { get; set; }
            public bool DeferAssignedSave { get; set; }
            public bool UMSGateway { get; set; }
        }

        /// <summary>
        /// The config rows of a gateway at the given level, combined by SubType (parsed for the
        /// gateway's type); null for a device that is no gateway or has no config.
        /// </summary>
        private async Task<IDictionary<int, object>> GetCombinedConfigData(int deviceId, bool isGateway, DeviceType gatewayType, ConfigLevel level)
        {
            if (!isGateway)
            {
                return null;
            }
            var configs = await GetDeviceConfigsBySubType(deviceId, gatewayType);
            return configs.Count == 0 ? null : configs;
        }
    }
}
