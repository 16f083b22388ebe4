/*
 * Serves a controller's command queue: it lists the queued requests, deletes all of them, or
 * deletes chosen RequestQueue rows. A row belongs to a controller through a device UID built from
 * the controller id with DeviceType.Controller7000. The listing turns each row's JSON RequestInfo
 * into a readable command and device range, chosen by the row's request type.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Linq.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using quadavan.Authorization;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Abp.Domain.Repositories;
using Abp.Extensions;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    /// <summary>
    /// The attribute sits on the class, so every method here needs the Pages_Controllers
    /// permission.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_Controllers)]
    public class CommandQueueAppService : quadavanAppServiceBase, ICommandQueueAppService
    {
        private readonly IRepository<RequestQueue> _requestQueueRepository;

        public CommandQueueAppService(
            IRepository<RequestQueue> requestQueueRepository)
        {
            _requestQueueRepository = requestQueueRepository;
        }

        /// <summary>
        /// Removes every queued request whose DeviceUid equals this controller's UID; requests
        /// queued under other UIDs stay.
        /// </summary>
        public Task DeleteAllCommandQueue(EntityDto entityDto)
        {
            var panelUid = UidHelper.BuildDeviceUid(DeviceType.Controller7000, 0, entityDto.Id);
            return _requestQueueRepository.DeleteAsync(x => x.DeviceUid == panelUid);
        }

        [HttpPost]
        public Task DeleteQueueEntries(DeleteQueueEntriesDto entries)
        {
            var panelUid = UidHelper.BuildDeviceUid(DeviceType.Controller7000, 0, entries.ControllerId);
            // Rows are matched by Id alone against QueueEntries, and an empty list deletes
            // nothing.
            return _requestQueueRepository.DeleteAsync(x => entries.QueueEntries.Contains(x.Id));
        }

        /// <summary>
        /// Rows are loaded whole and then mapped in memory. A request type not named in the switch
        /// keeps the raw RequestInfo as DeviceInfo and gets no QueueCommand or DeviceUid.
        /// </summary>
        public async Task<IList<QueueEntryDto>> GetCommandQueueInfo(EntityDto entityDto)
        {
            var queueEntries = new List<QueueEntryDto>();
            var panelUid = UidHelper.BuildDeviceUid(DeviceType.Controller7000, 0, entityDto.Id);
            var items = await _requestQueueRepository.GetAll().Where(x => x.DeviceUid == panelUid).ToListAsync();

            foreach (var item in items)
            {
                var queueEntry = new QueueEntryDto()
                {
                    ControllerId = entityDto.Id,
                    Id = item.Id,
                    DeviceInfo = item.RequestInfo,
                    RequestType = (QueueRequestType)item.RequestType
                };
                // Each case reads its own message shape from RequestInfo and sets the entry's
                // DeviceUid from that message, not from the controller UID used in the query.
                switch (queueEntry.RequestType)
                {
                    case QueueRequestType.SendCommand:
                    {
                        var configMsg = JsonSerializer.Deserialize<SendConfigMsg>(item.RequestInfo);
                        // The assignment inside the call stores the message's DeviceUid on the
                        // entry and also passes it to GetDeviceType.
                        var deviceType = UidHelper.GetDeviceType(queueEntry.DeviceUid = configMsg.DeviceUid);
                        queueEntry.QueueCommand =  $"Send {configMsg.ConfigCommand} {deviceType}";
                        queueEntry.DeviceInfo = $"{UidHelper.GetDeviceNumber(configMsg.DeviceUid)}";

                        break;
                    }
                    case QueueRequestType.RetrieveOnline:
                    case QueueRequestType.RetrieveOffline:
                    {
                        var requestMsg = JsonSerializer.Deserialize<RetrieveDeviceMsg>(item.RequestInfo);
                        var deviceType = UidHelper.GetDeviceType(queueEntry.DeviceUid = requestMsg.StartUid);
                        // RetrieveOnline is shown as Retrieve, and RetrieveOffline as
                        // UpdateStatus.
                        queueEntry.QueueCommand = item.RequestType == (int) QueueRequestType.RetrieveOnline
                            ? $"Retrieve {deviceType}"
                            : $"UpdateStatus {deviceType}";
                        var startNo = UidHelper.GetDeviceNumber(requestMsg.StartUid);
                        var endNo = UidHelper.GetDeviceNumber(requestMsg.EndUid);
                        // A range appears only when the end number is higher: start 3 and end 7
                        // give "3-7", while start 5 and end 5, or a lower end, give "5".
                        queueEntry.DeviceInfo = endNo > startNo ? $"{startNo}-{endNo}" : $"{startNo}";
                        break;
                    }
                    case QueueRequestType.SetControl:
                    {
                        // Only the first action of the message is shown. A null deserialization
                        // result leaves the command suffix empty and DeviceUid null.
                        var actionsMsg = JsonSerializer.Deserialize<DeviceActionMsg>(item.RequestInfo)?.Actions[0];
                        queueEntry.QueueCommand = $"ControlAction {actionsMsg?.ControlCommand}";
                        queueEntry.DeviceUid = actionsMsg?.DeviceUid;

                        break;
                    }
                }
                
                queueEntries.Add(queueEntry);
            }

            return queueEntries;
        }
    }
}
