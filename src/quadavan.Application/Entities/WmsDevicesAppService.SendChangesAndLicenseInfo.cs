/*
 * Pushes pending device changes to the panel communications service, flushes any collected audit
 * logs, and reads a device's license status from its stored configuration. SendChanges acts on
 * instance state (_configUid, _controllerCommand, flags and audit helpers), so that state must be
 * set before it is called. GetDeviceLicenseInfo opens its own database context and returns null
 * when no license status is stored.
 */
using Abp.Application.Services.Dto;
using Abp.Auditing;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Runtime.Caching;
using Abp.Timing;
using Asp.Versioning;
using AutoMapper;
using AutoMapper.Internal.Mappers;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.Common;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using quadavan.Auditing;
using quadavan.ServiceCore.Messages;

namespace quadavan.Entities
{
	public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
	{
		private async Task SendChanges()
		{
			if (!string.IsNullOrEmpty(_configUid))
			{
				// Controllers receive a control action instead of a config push, and
				// _skipSendToPanel is only checked for devices that are not controllers.
				if (UidHelper.GetDeviceType(_configUid) == DeviceType.CONTROLLER)
				{
					await PanelCommsServiceClient.SendControlActionAsync(_controllerCommand, _configUid);

					if (_controllerTimezoneChanged)
					{
						// A timezone change also resends the full configuration, addressed to the
						// controller's config UID built from its controller id with index 0.
						var controllerUid = UidHelper.BuildDeviceUid(DeviceType.CONTROLLER_CONFIG, UidHelper.GetControllerId(_configUid), 0);
						await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
						{
							ConfigCommand = ConfigCommand.SEND_ALL,
							DeviceUid = controllerUid,
							Options = 0
						});
					}
				}
				else if (!_skipSendToPanel)
				{
					await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
					{
						ConfigCommand = ConfigCommand.SEND_ALL,
						DeviceUid = _configUid,
						Options = _commsOptions
					});
				}
			}

			// The null-conditional chain skips a missing helper or missing audit info; each helper
			// sends only when it holds at least one change log.
			if (_auditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
			{
				await _auditHelper.SendAuditLog();
			}

			if (_doorGroupAuditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
			{
				await _doorGroupAuditHelper.SendAuditLog();
			}

			if (_areaGroupAuditHelper?.GetUmsAuditInfo()?.ChangeLogs.Count > 0)
			{
				await _areaGroupAuditHelper.SendAuditLog();
			}
		}

		public async Task<DeviceLicenseInfoDto> GetDeviceLicenseInfo(EntityDto input)
		{
			using var _context = quadavanServiceDbContext.CreateDbContext();
			{
				var configData = await _context.DeviceConfigs.Where(cfg => cfg.DeviceId == input.Id).FirstOrDefaultAsync();
				if(configData != null && !string.IsNullOrEmpty(configData.ConfigData))
				{
					var grouped = JsonSerializer.Deserialize<NacGroupedData>(configData.ConfigData);
					var licenseStatus = grouped?.CommonDgpOptions.LicenseStatus;
					if(licenseStatus != null && licenseStatus.HasValue)
					{
						// A self-join pairs each device with its parent row, so the identity
						// returned is the parent panel's; FirstAsync throws when the device has no
						// matching parent.
						var devs = _context.Devices.Join(_context.Devices, dgp => dgp.ParentId, panel => panel.Id,
						(dgp, panel) => new { dgp, panel });
						var identity = await devs.Where(pair => pair.dgp.Id == configData.DeviceId).Select(pair => pair.panel.Identity).FirstAsync();
						return new DeviceLicenseInfoDto(licenseStatus.Value, identity) { Id = input.Id };
					}
				}
			}
			return null;
		}
	}
}
