/*
 * Keeps list state for each user as CustomMap rows, keyed by map type with the current user's id
 * in PrimaryId. ListSelection rows hold ticked items, DeviceInitialisationList holds one row
 * naming the device type and optional record being initialised, and DeviceInitialisationEntries
 * holds the ids queued by StartExecute. SelectAll writes an ItemId 0 marker that switches
 * UpdateSelection into exclusion mode, where rows list the unticked items instead.
 * ClearSelection(DeviceType) and InitialiseAssignedList both run through the private
 * ClearSelection(InitListDto), which lets one caller in at a time through a static semaphore.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Timing.Timezone;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public class ListItem
    {
        public int Id { get; set; }
        public bool Checked { get; set; }
    }

    public class ListSelectionDto
    {
        public IList<ListItem> ListItems { get; set; }
    }

    public partial class ListAppService : quadavanAppServiceBase, IListAppService
    {
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Static, so its single slot is shared by every instance of the service in the process,
        /// not held per request or per user.
        /// </summary>
        private static SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);

        public ListAppService(IRepository<CustomMap> customMapRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _customMapRepository = customMapRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Resets with no record: RecordId 0 becomes a null Number in the stored row.
        /// </summary>
        public async Task ClearSelection(DeviceType deviceType)
        {
            await ClearSelection(new InitListDto { RecordId = 0, DeviceType = deviceType });
        }

        /// <summary>
        /// An ambient unit of work must exist, since Current is dereferenced before anything else.
        /// The handler is attached before waiting so it is in place however the method exits.
        /// </summary>
        private async Task ClearSelection(InitListDto initListDto)
        {
            // Release is deferred until the unit of work ends, whether its commit succeeds or fails,
            // so the lock covers the commit.
            // The count check stops a second Release going past the maximum of 1, which would
            // throw SemaphoreFullException.
            var released = false;
            _unitOfWorkManager.Current.Disposed += (sender, args) =>
            {
                if (!released && _syncSemaphore.CurrentCount == 0)
                {
                    released = true;
                    _syncSemaphore.Release();
                }
            };

            try
            {
                await _syncSemaphore.WaitAsync();
                // Drops the user's ListSelection rows before the DeviceInitialisationList row is
                // replaced, all while the lock is held.
                await ClearSelection();
                var userId = (int)GetCurrentUser().Id;

                await _customMapRepository.DeleteAsync(x =>
                    x.MapType == MappingType.DeviceInitialisationList && x.PrimaryId == userId);

                // One DeviceInitialisationList row per user is left. ItemId holds the device type
                // and Number the record: RecordId 7 gives Number 7, while 0 or -3 gives null.
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    MapType = MappingType.DeviceInitialisationList,
                    PrimaryId = userId,
                    ItemId = (int)initListDto.DeviceType,
                    Number = initListDto.RecordId <= 0 ? null : initListDto.RecordId
                });

                await _unitOfWorkManager.Current.SaveChangesAsync();
            }
            catch
            {
                // Setting released first stops the Disposed handler from releasing a second time
                // when the unit of work is disposed later.
                released = true;
                _syncSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// Returns the delete task unawaited, and callers await it. Only the current user's
        /// ListSelection rows are removed.
        /// </summary>
        private Task ClearSelection()
        {
            var userId = (int)GetCurrentUser().Id;
            return _customMapRepository.DeleteAsync(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId);
        }

        public Task<int> GetInProgressCount()
        {
            var userId = (int)GetCurrentUser().Id;
            return _customMapRepository.CountAsync(x => x.MapType == MappingType.DeviceInitialisationEntries && x.PrimaryId == userId);
        }

        /// <summary>
        /// Replaces the user's queue by clearing both the selection and earlier entries, then
        /// adding one DeviceInitialisationEntries row per id. Duplicate ids give duplicate rows,
        /// and an empty list just leaves both cleared. Unlike UpdateSelection, no SaveChangesAsync
        /// is called here.
        /// </summary>
        public async Task StartExecute(IList<int> list)
        {
            var userId = (int)GetCurrentUser().Id; 
            await _customMapRepository.DeleteAsync(x => 
                (x.MapType == MappingType.ListSelection || x.MapType == MappingType.DeviceInitialisationEntries) && 
                x.PrimaryId == userId);

            foreach (var id in list)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    MapType = MappingType.DeviceInitialisationEntries,
                    PrimaryId = userId,
                    ItemId = id
                });
            }
        }

        /// <summary>
        /// ItemId 0 is the select-all marker that UpdateSelection looks for; clearing first removes
        /// any earlier rows for single items.
        /// </summary>
        public async Task SelectAll()
        {
            await ClearSelection();
            var userId = (int)GetCurrentUser().Id;
            await _customMapRepository.InsertAsync(new CustomMap
            {
                MapType = MappingType.ListSelection,
                PrimaryId = userId,
                ItemId = 0
            });
        }

        [HttpPost]
        public async Task UpdateSelection(ListSelectionDto input)
        {
            var userId = (int)GetCurrentUser().Id;

            var deleteList = new List<int>();
            // Whether the ItemId 0 row exists decides if stored rows mean included items or
            // excluded ones.
            var selectAllDb = await _customMapRepository.FirstOrDefaultAsync(x =>
                x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId == 0);

            var selectAll = selectAllDb != null;

            // input.ListItems must not be null, or the loop throws NullReferenceException.
            foreach (var item in input.ListItems)
            {
                // A row is kept where the item differs from the mode. In select-all mode an
                // unticked Id 5 gets a row and a ticked Id 6 is queued for deletion; without the
                // marker it is the reverse.
                if (selectAll ? !item.Checked : item.Checked)
                {
                    var db = await _customMapRepository.FirstOrDefaultAsync(x =>
                        x.MapType == MappingType.ListSelection && 
                        x.PrimaryId == userId && 
                        x.ItemId == item.Id);

                    // Inserting only when absent keeps this path from adding a second row for the
                    // same item.
                    if (db == null)
                    {
                        await _customMapRepository.InsertAsync(new CustomMap
                        {
                            MapType = MappingType.ListSelection,
                            PrimaryId = userId,
                            ItemId = item.Id
                        });
                    }
                }
                else
                {
                    deleteList.Add(item.Id);
                }
            }

            if (deleteList.Count > 0)
            {
                // One batched delete covers every item that should carry no row.
                await _customMapRepository.DeleteAsync(x =>
                    x.MapType == MappingType.ListSelection && x.PrimaryId == userId && deleteList.Contains(x.ItemId));
            }

            await _unitOfWorkManager.Current.SaveChangesAsync();
        }

        public Task<List<int>> GetSelectedList()
        {
            var userId = (int)GetCurrentUser().Id;
            // Includes the ItemId 0 marker when select-all is on, so callers must treat 0
            // specially.
            return _customMapRepository
                .GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId)
                .Select(x => x.ItemId)
                .ToListAsync();
        }

        public Task<int> GetSelectedCount()
        {
            var userId = (int)GetCurrentUser().Id;
            // Counts the same rows as GetSelectedList. In select-all mode the result is the number
            // of exclusions plus one for the marker.
            return _customMapRepository
                .GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId)
                .Select(x => x.ItemId)
                .CountAsync();
        }

        /// <summary>
        /// Same locked reset as ClearSelection(DeviceType), but keeps initListDto.RecordId as the
        /// row's Number when it is positive.
        /// </summary>
        public Task InitialiseAssignedList(InitListDto initListDto)
        {
            return ClearSelection(initListDto);
        }
    }
}
