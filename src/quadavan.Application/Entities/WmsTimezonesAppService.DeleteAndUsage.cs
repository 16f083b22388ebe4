/*
 * Deletes a timezone record with its controller links and reports which controllers use a given
 * timezone, limited to the operator's regions. Deletion turns each removed link into a Delete
 * config message, records the operator's region in the instance fields, raises a deletion event,
 * and reloads configuration after the unit of work commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Entities;
using quadavan.ServiceCore.Messages;
using Newtonsoft.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore;
using Microsoft.Extensions.Logging;
using quadavan.Configuration;
using Microsoft.Extensions.Configuration;
using AutoMapper.Internal.Mappers;
using Abp.UI;

namespace quadavan.Entities
{
	public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
	{
		public async Task<ApiResponse> DeleteTimezoneAsync(EntityDto input)
		{
			// Runs only after the unit of work completes, so the reload sees committed deletions;
			// it is registered before the lookup, so it also fires when no device matches.
			_unitOfWorkManager.Current.Completed += (_, _) =>
			{
				ReloadConfig(input.Id);
			};

			var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);
			if (device != null)
			{
				// Fresh list that collects one Delete message per removed link.
				_configMsgs = new List<SendConfigMsg>();

				// Collects every link row that points at this device.
				var links = await (from link in _tzLinkRepository.GetAll()
									join dev in _deviceRepository.GetAll()
								 on link.DeviceId equals dev.Id
									where link.DeviceId == input.Id
								 select link)
										  .ToListAsync();
				foreach (var link in links)
				{
					_logger.LogInformation("Delele timezone {id} from controller {cid}",input.Id, link.ControllerId);
					await _tzLinkRepository.DeleteAsync(link.Id);
					
					// The message addresses the controller's copy by controller id and record
					// number rather than by the device id.
					_configMsgs.Add(new SendConfigMsg
					{
						ConfigCommand = ConfigCommand.Delete,
						DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, link.ControllerId, link.RecordNo)
					});
				}

				// The device row goes only after all its links are deleted.
				await _deviceRepository.DeleteAsync(device.Id);

				// The operator's region ids are reduced to one generated region, which tags the
				// deletion event.
				_userId = (int)GetCurrentUser().Id;
				var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);

				_operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

				await RaiseDbActionEventAsync(DeviceType.EacController, DbActionType.Deleted, device.Id, device.Name, _operatorRegionId);
			}
			// Success is returned even when no device had this id.
			return new ApiResponse { StatusCode = StatusCode.Success };
		}

		public async Task<IList<ControllerDeviceUsageDto>> ControllerDeviceUsageByTimezone(EntityDto<int?> input)
		{
			var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(null);
			///< summary>
			///get user permission within specific region access
			///< /summary>
			var userInfo = await _regionsAppService.GetUserRegionsPermission(AbpSession.UserId.Value);
			var records = new List<ControllerDeviceUsageDto>();
			var devices = await _deviceRepository
								.GetAll()
								.Where(x => x.Id == input.Id)
								.OrderBy(x => x.Name)
								.ToListAsync();


			foreach (var device in devices)
			{
				// Each link is one controller that uses this device, so it yields one output row.
				var links = _tzLinkRepository.GetAll().Where(o => o.DeviceId == device.Id).ToList();
				foreach (var link in links)
				{
					// ABP's GetAsync throws if the linked controller row does not exist.
					var tz = await _deviceRepository.GetAsync(link.ControllerId);
					var dto = new ControllerDeviceUsageDto();
					// Picks a fixed display label by device type; other types leave DisplayType
					// unset.
					switch (device.Type)
					{
						case DeviceType.Timezone:
							dto.DisplayType = "时区";
							break;
						case DeviceType.GlobalTimezone:
							dto.DisplayType = "周计划";
							break;
						case DeviceType.Holiday:
							dto.DisplayType = "工作时间表";
							break;
						default:
							break;
					}
					dto.ControllerName = tz.Name;
					// A controller with no region gets 0.
					dto.RegionId = tz.RegionId ?? 0;
					dto.DeviceType = device.Type;
					dto.DeviceName = device.Name;
					dto.Summary = device.Description;
					records.Add(dto);
				}

			}

			// Keeps rows whose controller region is among the operator's region ids, so a region-0
			// row survives only if 0 is in that list.
			return records.Where(o => regionIds.Contains(o.RegionId)).ToList();
		}
	}
}
