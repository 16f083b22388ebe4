/*
 * Assigns holidays to a controller or removes them from it, using its own database context, and
 * keeps the UmsTzHolidayLink rows, the panel configuration messages and an audit record in step.
 * The current assignments come from GetControllerHolidaysBackground. Their record numbers seed a
 * set of used addresses, and new assignments must avoid those numbers within a limit of 100 slots
 * for NAC panel models and 24 otherwise. Removed devices lose their link rows and get a
 * DeleteHoliday message, while added ones get a new link row and an AddToController message. The
 * queued messages go out in one batch, then the audit log is sent and the user's AssignedToHoliday
 * custom map entries are cleared.
 */
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
	public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
	{
		private async Task CreateOrEdit(ControllerHolidaysForEditDto input, int userId, int operatorRegionId, bool addOrRemove)
		{
			using (var context = quadavanServiceDbContext.CreateDbContext())
			{
				if (_configMsgs == null)
				{
					_configMsgs = new List<SendConfigMsg>();
				}

				Device target = await context.Devices.FirstOrDefaultAsync(x => x.Id == input.ControllerId);

				// Slot capacity of the controller is 100 for a NAC model, and 24 for other models
				// or when no device matches the id.
				int holidayNum;
				if (target != null && TcUtility.IsNACModel((PanelModel)target.Model.Value))
				{
					holidayNum = 100;
				}
				else
				{
					holidayNum = 24;
				}

				// A new list here means messages queued by an earlier call are never sent again
				// with this one.
				_configMsgs = new List<SendConfigMsg>();
				_umsAuditInfo = new UmsAuditInfo
				{
					OperatorId = userId,
					EventUid = UidHelper.BuildDeviceUid(DeviceType.Door, input.ControllerId, 0),
					DeviceName = context.Devices.FirstOrDefault(d => d.Id == input.ControllerId)?.Name,
					DeviceType = DeviceType.Door,
					DbActionType = input.DbActionType,
					RegionId = operatorRegionId,
					ChangeLogs = new List<ChangeLog>()
				};
				if (input.ControllerId > 0)
				{
					_umsAuditInfo.ControllerId = input.ControllerId;
				}

				var addresses = new HashSet<int>();

				//get the last records of the devices in controllers
				var devices = await GetControllerHolidaysBackground(new EntityDto { Id = input.ControllerId }, context);

				DoConfigDataChangeLogsBackground(input, context, addOrRemove);

				//check the what have been assigned and  update the records if found
				var deviceIds = new List<int>();
				foreach (var dev in devices.Devices)
				{
					deviceIds.Add(dev.Id);
				}

				var newIds = new List<int>();
				// When adding, the requested ids are the candidates and every existing record
				// number counts as taken.
				if (addOrRemove)
				{
					newIds = input.Devices.ToList();
					foreach (var dev in devices.Devices)
					{
						addresses.Add(dev.Address);
					}
				}
				else
				{
					// When removing, the devices that stay assigned become the candidates, and the
					// ones named in the input are unlinked one by one below.
					newIds = deviceIds.Except(input.Devices).ToList();
					foreach (var dev in devices.Devices)
					{
						if (deviceIds.Contains(dev.Id))
						{
							addresses.Add(dev.Address);
						}

						if (!input.Devices.Contains(dev.Id))
							continue;
						await context.Database.ExecuteSqlInterpolatedAsync(
							$"delete from UmsTzHolidayLink where ControllerId = {input.ControllerId} and DeviceId = {dev.Id}");
						await context.SaveChangesAsync();
						var smsg = new SendConfigMsg
						{
							ConfigCommand = ConfigCommand.DeleteHoliday,
							DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, input.ControllerId, dev.Address)
						};
						_configMsgs.Add(smsg);
					}
				}

				// A non-zero input.Address gives consecutive free record numbers, starting at
				// that value and no higher than holidayNum. Null or 0 means each holiday takes the
				// lowest free slot.
				int? newAddress = input.Address;
				foreach (var newId in newIds)
				{
					var dt = devices.Devices.FirstOrDefault(x => x.Id == newId);
					if (dt == null)
					{
						var tz = new TimezoneHolidayLink
						{
							ControllerId = input.ControllerId,
							DeviceId = newId,
						};
						// For example, Address 5 with 5 and 6 taken gives record 7, and the next
						// holiday starts its search at 8. A number past holidayNum leaves RecordNo
						// unassigned.
						if (newAddress != null && newAddress.Value != 0)
						{
							while (addresses.Contains(newAddress.Value))
								newAddress++;
							if (newAddress.Value <= holidayNum)
								tz.RecordNo = newAddress.Value;
							newAddress++;
						}
						else
						{
							// For example, with 1 and 3 taken the first free slot is 2. When all
							// holidayNum slots are taken, none is set.
							for (int i = 1; i <= holidayNum; i++)
							{
								if (addresses.Contains(i))
									continue;
								tz.RecordNo = i;
								break;
							}
						}

						// Only a holiday that got a slot is linked and sent to the panel, and the
						// slot is marked used so later holidays skip it.
						if (tz.RecordNo > 0)
						{
							addresses.Add(tz.RecordNo);
							await context.TimezoneHolidayLinks.AddAsync(tz);
							string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, input.ControllerId,
								tz.RecordNo);
							_configMsgs.Add(new SendConfigMsg
							{
								ConfigCommand = ConfigCommand.AddToController, DeviceUid = deviceUid
							});
						}
						
						await context.Database.ExecuteSqlInterpolatedAsync(
							$@"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)CustomFieldType.AssignedToHoliday} and ItemId = {newId}"
						);

						await context.SaveChangesAsync();
					}
				}

				// The whole batch goes to the panel in one request, and only when something was
				// queued.
				if (_configMsgs.IsNullOrEmpty() == false)
				{
					await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
				}
				await SendAuditLog();  
				// After the panel request and the audit log, every AssignedToHoliday map entry for
				// this user is cleared, not just the ones processed above.
				await context.Database.ExecuteSqlInterpolatedAsync(
					$@"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)CustomFieldType.AssignedToHoliday}"
				);
 
				await context.SaveChangesAsync();
			}
		}
	}
}
