/*
 * Keeps the links between a controller and its holiday devices, and each link holds a record
 * number on that controller. CreateOrUpdateControllerHolidays compares the requested device ids
 * with the current links. It deletes dropped links, gives new ones free record numbers up to the
 * controller's limit, and collects Add or Delete config messages and audit change logs in shared
 * fields. A handler on the unit of work's Completed event sends them once the transaction
 * finishes. DeleteSelectedItems likewise stores user, region and tenant in fields and starts batch
 * deletion after completion. The rest overrides the base list's counting and paging queries.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.Threading.BackgroundWorkers;
using Abp.Timing;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Configuration;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Abp.Notifications;
using Abp.Dependency;

namespace quadavan.Entities
{
    public partial class WmsHolidaysAppService
      : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        /// <summary>
        /// Requires input.Devices to be non-null. The fields _configMsgs and _umsAuditInfo are
        /// per-call state that the completion handler reads later.
        /// </summary>
        public async Task CreateOrUpdateControllerHolidays(ControllerHolidaysForEditDto  input)
        {
            // Config messages and the audit log go out only after the unit of work completes, so
            // panels hear only of changes that were saved. Failures are logged, not rethrown.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                try
                {
                    if (!_configMsgs.IsNullOrEmpty())
                    {
                        await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
                    }

                    await SendAuditLog();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to send controller holiday configuration to panels");
                }
            };
            // Reset after the handler is attached. The handler reads the field when it runs, so it
            // sees this list with the messages added below.
            _configMsgs = new List<SendConfigMsg>();

            string controllerHolidayUid = UidHelper.BuildDeviceUid(DeviceType.ControllerHoliday, input.ControllerId, 0);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = (int)GetCurrentUser().Id,
                DeviceName = await GetDeviceName(input.ControllerId),
                EventUid = controllerHolidayUid,
                DeviceType = DeviceType.ControllerHoliday,
                DbActionType = input.DbActionType,
                RegionId = input.RegionIdInAuditLog,
                ChangeLogs = new List<ChangeLog>()
            };

            if (input.ControllerId > 0)
            {
                _umsAuditInfo.ControllerId = input.ControllerId;
            }

            // Record numbers already held on this controller by links that stay. The first loop
            // fills it, and it grows as new links get numbers.
            HashSet<int> usedHolidays = new HashSet<int>();
            int holidayMax = await GetHolidayLimitAsync(input.ControllerId);


            var current = await GetControllerHolidays(new EntityDto { Id = input.ControllerId});

            // Runs before the delete and insert loops, so the change log compares the request with
            // the links as they were.
            await DoConfigDataChangeLogsAsync(input);

            // Each current link whose device is not requested is deleted and gets a Delete
            // message. Kept links reserve their address.
            foreach (var hol in current.Devices)
            {
                if (!input.Devices.Contains(hol.Id))
                {
                    // Only the first matching link row is removed. If none is found, nothing is
                    // deleted or sent.
                    TimezoneHolidayLink link =
                        await _tzLinkRepository.FirstOrDefaultAsync(x =>
                            x.ControllerId == input.ControllerId && x.DeviceId == hol.Id);
                    if (link != null)
                    {
                        await _tzLinkRepository.DeleteAsync(link.Id);
                        SendConfigMsg msg = new SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.Delete,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ControllerHolidayLink, input.ControllerId,
                                link.RecordNo)
                        };
                        _configMsgs.Add(msg);
                    }
                }
                else
                {
                    usedHolidays.Add(hol.Address);
                }
            }

            int? addr = input.Address;
            // Only ids with no current link are added. Ids already linked are left unchanged.
            foreach (var newId in input.Devices)
            {
                if (current.Devices.FirstOrDefault(hol => hol.Id == newId) == null)
                {
                    TimezoneHolidayLink link = new TimezoneHolidayLink();
                    link.ControllerId = input.ControllerId;
                    link.DeviceId = newId;
                    // An explicit start address counts up per new link, past numbers already taken
                    // and no higher than holidayMax. For example, Address 5 with three new holidays
                    // and 6 taken gives 5, 7 and 8. Null or 0 falls back to the lowest free number.
                    if (addr.HasValue && addr != 0)
                    {
                        while (usedHolidays.Contains((int)addr))
                            addr++;
                        // Once addr passes holidayMax, RecordNo stays 0 for this and every later
                        // new link, because addr only grows. For example, with holidayMax 8,
                        // Address 7, 8 taken and three new holidays, the first gets 7 and the
                        // other two get none.
                        if (addr <= holidayMax)
                            link.RecordNo = (int)addr;
                        addr++;
                    }
                    else
                    {
                        // find non-used holiday
                        for (int i = 1; i <= holidayMax; i++)
                        {
                            // Takes the lowest free number from 1 to holidayMax. With 1, 2 and 4
                            // taken, the link gets 3. If all are taken, RecordNo stays 0.
                            if (!usedHolidays.Contains(i))
                            {
                                link.RecordNo = i;
                                break;
                            }
                        }
                    }

                    // RecordNo 0 means no number was found. Such a device gets no link and no
                    // message, and no error is raised.
                    if (link.RecordNo > 0)
                    {
                        // Reserving the number keeps later new links in this loop from getting it.
                        usedHolidays.Add(link.RecordNo);
                        await _tzLinkRepository.InsertOrUpdateAsync(link);
                        SendConfigMsg msg = new SendConfigMsg
                        {
                            ConfigCommand = ConfigCommand.Add,
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ControllerHolidayLink, input.ControllerId,
                                link.RecordNo)
                        };
                        _configMsgs.Add(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Passes true to CreateOrEdit to assign, while the unassign method below passes false.
        /// User and region come in as arguments.
        /// </summary>
        public async Task AssignSelectedHolidaysToDeviceBackground(
            ControllerHolidaysForEditDto assignHolidaysDto, int userId, int operatorRegionId)
        {
            await CreateOrEdit(assignHolidaysDto, userId, operatorRegionId, true);
        }

        public async Task UnassignSelectedHolidaysToDeviceBackground(
            ControllerHolidaysForEditDto assignHolidaysDto, int userId, int operatorRegionId)
        {
            await CreateOrEdit(assignHolidaysDto, userId, operatorRegionId, false);
        }

        /// <summary>
        /// Lists every controller linked to holiday device input.Id, with the record number the
        /// link holds there. The join drops links whose device row is missing, and the query runs
        /// at ToListAsync.
        /// </summary>
        public Task<List<UmsDeviceLinkedInput>> GetAssignedControllers(EntityDto input)
        {
            return (from link in _tzLinkRepository.GetAll()
                    join dev in _deviceRepository.GetAll()
                        on link.DeviceId equals dev.Id
                    where link.DeviceId == input.Id
                    select new UmsDeviceLinkedInput
                    {
                        ControllerId = link.ControllerId,
                        Address = link.RecordNo
                    }).ToListAsync();
        }

        private async Task DoConfigDataChangeLogsAsync(ControllerDevicesForEditDto  input)
        {
            var existingUnits =  await GetControllerHolidays(new EntityDto { Id = input.ControllerId });
            List<int> existingList = new List<int>();
            foreach (var link in existingUnits.Devices)
            {
                existingList.Add(link.Id);
            }

            // Compares existing with requested ids using AreEqual. Each added id logs None to the
            // device name, each removed id logs the name to None, and either list may be null.
            ChangesTracker<int, int> changesTracker = new ChangesTracker<int, int>(existingList, input.Devices, AreEqual);
            if(changesTracker.AddedItems != null )
            {
                foreach (int addId in changesTracker.AddedItems)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Holiday", Old = "None", New = await ConvertHolidayIdToString(addId) });
                }
            }
            if (changesTracker.RemovedItems != null)
            {
                foreach (int addId in changesTracker.RemovedItems)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Holiday", Old =  await ConvertHolidayIdToString(addId), New = "None" });
                }
            }
        }

        private async Task<string> ConvertHolidayIdToString(int id)
        {
            // Looks the device up by primary key. A missing device yields an empty string.
            var ownerDevice = await _deviceRepository.FirstOrDefaultAsync(id);
            return ownerDevice?.Name ?? "";
        }

        /// <summary>
        /// Synchronous variant that uses the given db context. It logs every id in input.Devices as
        /// added when addOrRemove is true and as removed otherwise, without comparing to existing
        /// links. A missing device gives a null name, and null Devices logs nothing.
        /// </summary>
        private void DoConfigDataChangeLogsBackground(ControllerDevicesForEditDto  input, quadavanDbContext db, bool addOrRemove)
        {
            if (input.Devices != null)
            {
                foreach (int id in input.Devices)
                {
                    if (addOrRemove)
                    {
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Holiday", Old = "None", New =  db.Devices.FirstOrDefault(d => d.Id == id)?.Name });
                    }
                    else
                    {
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Holiday", Old = db.Devices.FirstOrDefault(d => d.Id == id)?.Name, New = "None" });
                    }
                }
            }
        }



        private bool AreEqual(int a, int b)
        {
            return a == b;
        }

        /// <summary>
        /// Passes the input and whether its Filter is non-blank to UpdateSelectAll, and returns its
        /// result.
        /// </summary>
        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        public async Task DeleteSelectedItems()
        {
            // Batch deletion starts on a separate task only after the unit of work completes. The
            // fields set below supply its user, region and tenant.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
            };

            _userId = (int)GetCurrentUser().Id; // do  this now, later the Abp.Session is not set

            // The operator's internally generated region is kept for the background deletion.
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            // The tenant id is captured now for the same reason as the user id.
            _tenantId = AbpSession.TenantId;

            var result = await GetAllQuery(new GetAllWmsCommonsInput() { OnlySelected = true });

            // Only the first 5000 selected ids are handed to the list service.
            var batch = await result.Select(dev => dev.Id ).Take(5000).ToListAsync();

            await _listAppService.StartExecute(batch);

        }


        /// <summary>
        /// Only DeviceAccess lists are supported, and any other device type throws
        /// NotImplementedException.
        /// </summary>
        public async Task InitialiseList(InitListDto initListDto)
        {
            if (initListDto.DeviceType == DeviceType.DeviceAccess)
            {
                await _listAppService.InitialiseAssignedList(initListDto);
            }
            else
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Ignores param and counts the query built from a default GetAllWmsCommonsInput.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync();
        }

        /// <summary>
        /// param must be a GetAllWmsCommonsInput, otherwise input is null and reading Sorting
        /// fails. Sorting is a dynamic LINQ string that defaults to name ascending, and only the
        /// first 5000 rows come back, as ids.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T  param)
        {
            var input = param as GetAllWmsCommonsInput;
            var query = await GetAllQuery(input);

            var result = query.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);

            var devices = await result.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 })
                .ToListAsync();

            return devices.Select(x => x.Id).ToList();
        }
    }
}
