using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// The General tabs of the device editor: each further config row of the device (the one
        /// given is shown as the device's ConfigData), by SubType.
        /// </summary>
        private async Task<IDictionary<int, object>> GetGeneralTabsInfo(Device umsDevice, DeviceConfig deviceConfig)
        {
            var configs = await GetDeviceConfigsBySubType(umsDevice.Id, umsDevice.Type);
            if (deviceConfig != null)
            {
                configs.Remove(deviceConfig.SubType ?? 0);
            }
            return configs;
        }

        /// <summary>
        /// What the model of the device's controller (the device itself or the nearest parent with a
        /// model) supports, so that the editor offers only those features.
        /// </summary>
        private async Task<ModelSupportLimitsDto> GetSolutionConfigInfo(Device umsDevice, DeviceConfig deviceConfig)
        {
            var controller = umsDevice;
            while (controller != null && !controller.Model.HasValue && controller.ParentId.HasValue)
            {
                controller = await _deviceRepository.FirstOrDefaultAsync(controller.ParentId.Value);
            }
            return controller?.Model == null ? null : _serviceWmsPlusResourceManager.GetModelSupportLimitsInfo((PanelModel)controller.Model.Value);
        }

        /// <summary>
        /// The device's config rows by SubType (0 when none), each parsed by the parser of its
        /// SubType's device type (of the device's own type for SubType 0) and version, or raw when
        /// none is registered.
        /// </summary>
        private async Task<Dictionary<int, object>> GetDeviceConfigsBySubType(int deviceId, DeviceType deviceType)
        {
            var rows = await _deviceConfigRepository.GetAll().Where(x => x.DeviceId == deviceId && x.ConfigData != null).OrderBy(x => x.Id).ToListAsync();
            var result = new Dictionary<int, object>();
            foreach (var row in rows)
            {
                var subType = row.SubType ?? 0;
                if (result.ContainsKey(subType))
                {
                    continue;
                }
                var handler = ConfigDataFactory.Instance.GetHandler(subType == 0 ? deviceType : (DeviceType)subType, row.Version ?? 0);
                result[subType] = handler != null ? handler.Parse(row.ConfigData) : row.ConfigData;
            }
            return result;
        }
    }
}
