/*
 * Turns ControllerAccessGroup records into MELLALIOForViewDto rows carrying controller and group
 * names, and supports reassigning card holders to groups. CommonGetAllCags builds one composable
 * query of view DTOs. It narrows that query by name or region text, site, the MELLALIOTimeSchedule
 * custom map and controller ids, then counts, pages and names the rows. GetCardholderCags finds a
 * card holder's groups through MELLALIO maps. ProcessAssignedCAGsBackground asks the card holder
 * service to delete and resend the card holder. The two audit helpers fold group names into one
 * string per controller.
 */
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using System;
using Abp.Domain.Repositories;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract partial class quadavanMELLALIOAppServiceBase<TView> : quadavanOperationListAppServiceBase<TView> 
    {
        /// <summary>
        /// Source of the ControllerAccessGroup rows that are listed and converted here.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IRepository<Site> _siteRepository;

        /// <summary>
        /// The list service and custom map repository are handed to the base class, while the audit
        /// helper is created here rather than injected.
        /// </summary>
        public quadavanMELLALIOAppServiceBase(IListAppService listAppService,
            IRepository<ControllerAccessGroup> mellalioRepository,
            IRepository<CustomMap> customMapRepository,
            IRepository<Site>  siteRepository
        ) : base(listAppService, customMapRepository)
        {
            _mellalioRepository = mellalioRepository;
            _siteRepository = siteRepository;
            _auditHelper = new AuditHelper();
        }

        /// <summary>
        /// Groups are converted one at a time, each awaited in turn, so the output keeps the input
        /// order.
        /// </summary>
        protected async Task<List<MELLALIOForViewDto>> GetCAGsForView(List<ControllerAccessGroup> cags)
        {
            var result = new List<MELLALIOForViewDto>();
            foreach (var mellalio in cags)
                result.Add(await ConvertMELLALIOForView(mellalio));
            return result;
        }

        /// <summary>
        /// Copies the stored fields first, then resolves the group names and the controller name
        /// through GetDeviceName.
        /// </summary>
        protected async Task<MELLALIOForViewDto> ConvertMELLALIOForView(ControllerAccessGroup mellalio)
        {
            var item = new MELLALIOForViewDto
            {
                Name = mellalio.Name,
                Id = mellalio.Id,
                ControllerId = mellalio.ControllerId,
                DoorGroupNo = mellalio.DoorGroupNo,
                AlarmGroupNo = mellalio.AlarmGroupNo,
                FloorGroupNo = mellalio.FloorGroupNo
            };

            await AddNameToDto(item);
            item.ControllerName = await GetDeviceName(item.ControllerId);

            return item;
        }

        /// <summary>
        /// The group numbers are nullable, and null or 0 fails the &gt; 0 test, so that group's
        /// name stays unset. Each present number is looked up under the item's controller with its
        /// own group DeviceType.
        /// </summary>
        protected async Task AddNameToDto(MELLALIOForViewDto item)
        {
            if (item.DoorGroupNo > 0)
                item.DoorGroupName = await GetDeviceName(item.ControllerId, item.DoorGroupNo.Value,
                    DeviceType.DoorGroup);

            if (item.AlarmGroupNo > 0)
                item.AlarmGroupName = await GetDeviceName(item.ControllerId, item.AlarmGroupNo.Value,
                    DeviceType.AlarmGroup);

            if (item.FloorGroupNo > 0)
                item.FloorGroupName = await GetDeviceName(item.ControllerId, item.FloorGroupNo.Value,
                    DeviceType.FloorGroup);
        }

        protected async Task<PagedResultDto<MELLALIOForViewDto>> CommonGetAllCags(GetAllWmsCommonsInput input)
        {
            // Ids already held in the MELLALIOTimeSchedule custom map are left out of the listing.
            var currentSelected = await GetCurrentSelected((int)CustomMapType.MELLALIOTimeSchedule);

            // The projection to the DTO happens inside the query, so the filters, sorting and
            // paging below stay one IQueryable until CountAsync and ToListAsync run it.
            var query = _mellalioRepository.GetAll().Select(item => new MELLALIOForViewDto
                {
                    Name = item.Name,
                    Id = item.Id,
                    ControllerId = item.ControllerId,
                    DoorGroupNo = item.DoorGroupNo,
                    AlarmGroupNo = item.AlarmGroupNo,
                    FloorGroupNo = item.FloorGroupNo,
                    RegionId = item.RegionId
                });

            // A null or whitespace-only filter skips this block. The text is trimmed only for this
            // test, and the untrimmed Filter is what gets matched.
            if (input.Filter?.Trim().Length > 0)
            {
                query = query.Where(item => item.Name.Contains(input.Filter));
                // Matching region ids are read first, and each adds a Union of that region's
                // groups. A group therefore matches by its own name or its region's name, so
                // filter "East" brings in every group of a region named "East Wing".
                var nameList = RegionRepository.GetAll()
                    .Where(item => item.Name.Contains(input.Filter)).Select(item=>item.Id).ToList();
                foreach (var regionId in nameList)
                    query = query.Union(_mellalioRepository.GetAll().Where(item => item.RegionId == regionId)
                        .Select(item => new MELLALIOForViewDto()
                        {
                            Name = item.Name,
                            Id = item.Id,
                            ControllerId = item.ControllerId,
                            DoorGroupNo = item.DoorGroupNo,
                            AlarmGroupNo = item.AlarmGroupNo,
                            FloorGroupNo = item.FloorGroupNo,
                            RegionId = item.RegionId
                        }));
            }

            // SiteId is compared with RegionId, and because it comes after the unions, the region
            // matches are narrowed as well.
            if (input.SiteId > 0)
            query = query.Where(item => item.RegionId == input.SiteId);
            
            if (currentSelected is {Count: > 0})
            {
                query = from list in query
                    where !currentSelected.Contains(list.Id)
                    select list;
            }

            // An explicitly empty controller list returns an empty page with a total of 0 before
            // any query runs.
            if (input.ControllerIds is {Count: 0})
                return new PagedResultDto<MELLALIOForViewDto>(0, [ ]);

            query = query.Where(item => input.ControllerIds!.Contains(item.ControllerId));

            var filteredCags = query;

            // Sorting takes a dynamic LINQ string and defaults to "id asc"; PageBy applies the
            // input's skip count and page size.
            var pagedAndFilteredUAGs = filteredCags
                .OrderBy(input.Sorting ?? "id asc")
                .PageBy(input);

            // Counting runs on the unpaged query, so the total covers every match and not just
            // this page.
            var totalCount = await query.CountAsync();

            var cags = await pagedAndFilteredUAGs.ToListAsync();
            // Group names are filled only for the rows of this page, and ControllerName is not set
            // here, unlike in ConvertMELLALIOForView.
            foreach (var mellalio in cags)
                await AddNameToDto(mellalio);

            return new PagedResultDto<MELLALIOForViewDto>(
                totalCount,
                cags
            );
        }
        
        /// <summary>
        /// When the card holder is linked to a UAG (UAGId set and UAGLinked true), the UAG's maps
        /// are used instead of its own. For example, card holder 12 linked to UAG 4 queries maps
        /// with PrimaryId 4 and MapType UserAccessGroup.
        /// </summary>
        protected async Task<List<ControllerAccessGroup>> GetCardholderCags(quadavanDbContext db, CardHolder cardholder)
        {
            int primaryKey = cardholder.Id;
            
            MELLALIOMapType mellalioMapType = MELLALIOMapType.Cardholder;
            if (cardholder.UAGId != null && cardholder.UAGLinked != null && cardholder.UAGLinked == true)
            {
                mellalioMapType = MELLALIOMapType.UserAccessGroup;
                primaryKey = (int)cardholder.UAGId;
            }
            
            var allQuery = from mellalio in db.ControllerAccessGroups
                join cagmap in db.MELLALIOMaps on mellalio.Id equals cagmap.MELLALIOId
                where cagmap.PrimaryId == primaryKey && (int)cagmap.MapType == (int)mellalioMapType 
                select mellalio;
            return await allQuery.ToListAsync();
        }

        /// <summary>
        /// Brings the panels up to date after a card holder's groups were reassigned: the card
        /// holder is deleted from the controllers of its current groups and sent to those of the new
        /// ones.
        /// </summary>
        protected async Task ProcessAssignedCAGsBackground(quadavanDbContext db,
            ILocalizationManager localizationManager, int cardholderId, ChangeLog uagChangeLog,
            List<ControllerAccessGroup> currentCags, List<int> newCags)
        {
            // FirstAsync throws when no card holder has this id.
            var cardholder = await db.CardHolders.Where(item => item.Id == cardholderId).FirstAsync();

            // The panels learn a card holder's access from the MELLALIO maps (its own, or those of its
            // linked UAG), which the caller has already changed: the card holder is taken off the
            // controllers of its current groups, then sent again so that its new groups' controllers
            // get it.
            if (currentCags.Count > 0)
                await ServiceCore.Api.CardHolderServiceClient.SendUserRequestAsync(cardholder.Id, ConfigCommand.Delete);

            // When both lists are empty, no request is sent to the service.
            if (newCags.Count > 0)
                await ServiceCore.Api.CardHolderServiceClient.SendUserRequestAsync(cardholder.Id, ConfigCommand.SYNC_DATA);
        }

        /// <summary>
        /// Names of groups on the same controller are joined with ", " under one key, in
        /// currentAssigned order. Groups A and B on controller North give {"North": "A, B"}.
        /// </summary>
        protected async Task<Dictionary<string, string>> GetOldAssignedCagsForAudit(quadavanDbContext db,
            List<ControllerAccessGroup> currentAssigned)
        {
            var oldAssignedCags = new Dictionary<string, string>();
            foreach (var item in currentAssigned)
            {
                var ControllerName = await _auditHelper.GetControllerName(item.ControllerId, db);
                if (!oldAssignedCags.ContainsKey(ControllerName))
                    oldAssignedCags.Add(ControllerName, item.Name);
                else
                    oldAssignedCags[ControllerName] += $@", {item.Name}";
            }

            return oldAssignedCags;
        }

        /// <summary>
        /// Each CustomMap's ItemId is read as a group Id and looked up one query at a time. Ids
        /// with no matching group are skipped, and names fold per controller the same way as in
        /// GetOldAssignedCagsForAudit.
        /// </summary>
        protected async Task<Dictionary<string, string>> GetSelectedCagsForAudit(quadavanDbContext db,
            List<CustomMap> selectedList)
        {
            var selectedCags = new Dictionary<string, string>();
            foreach (var item in selectedList)
            {
                var selectedMellalio = await db.ControllerAccessGroups
                    .FirstOrDefaultAsync(i => i.Id == item.ItemId);
                if (selectedMellalio == null) continue;
                var controllerName = await _auditHelper.GetControllerName(selectedMellalio.ControllerId, db);
                if (!selectedCags.ContainsKey(controllerName))
                    selectedCags.Add(controllerName, selectedMellalio.Name);
                else
                    selectedCags[controllerName] += $@", {selectedMellalio.Name}";
            }

            return selectedCags;
        }
    }
}
