/*
 * Turns controller access group entities into view DTOs and into per-controller text summaries for
 * audit records, as a base for services built on the common list service. ConvertMELLALIOForView
 * copies an entity's id, name, controller and group numbers into a DTO, then AddNameToDto and
 * GetDeviceName fill in display names from those numbers. GetCAGsForView applies this to a whole
 * list. GetCardholderCags finds the groups mapped to a cardholder through MELLALIOMaps, and the
 * two audit methods group access group names by controller name using the shared _auditHelper.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract class quadavanMELLALIOAppServiceBase : quadavanCommonListAppServiceBase
    {
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IRepository<Site> _siteRepository;

        /// <summary>
        /// The list service and custom map repository go to the base class; the AuditHelper created
        /// here is what both audit methods call to resolve controller names.
        /// </summary>
        public quadavanMELLALIOAppServiceBase(IListAppService listAppService, IRepository<ControllerAccessGroup> mellalioRepository, IRepository<CustomMap> customMapRepository, IRepository<Site> siteRepository) : base(listAppService, customMapRepository)
        {
            _mellalioRepository = mellalioRepository;
            _siteRepository = siteRepository;
            _auditHelper = new AuditHelper();
        }

        protected async Task<List<MELLALIOForViewDto>> GetCAGsForView(List<ControllerAccessGroup> cags)
        {
            var result = new List<MELLALIOForViewDto>();

            // Each conversion is awaited before the next starts, so the result keeps the input
            // order, and an empty list gives an empty result.
            foreach (var c in cags) result.Add(await ConvertMELLALIOForView(c));

            return result;
        }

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

            // The cast to quadavanDbContext picks which GetDeviceName overload is called for the
            // controller's own name.
            item.ControllerName = await GetDeviceName(item.ControllerId, (quadavanDbContext)null);

            return item;
        }

        protected async Task AddNameToDto(MELLALIOForViewDto item)
        {
            // The group numbers are copied from the access group when the item is built; a null or
            // zero number leaves its group name unset.
            if (item.DoorGroupNo > 0) item.DoorGroupName = await GetDeviceName(item.ControllerId, item.DoorGroupNo.Value, DeviceType.DoorGroup);

            if (item.AlarmGroupNo > 0) item.AlarmGroupName = await GetDeviceName(item.ControllerId, item.AlarmGroupNo.Value, DeviceType.AlarmGroup);

            if (item.FloorGroupNo > 0) item.FloorGroupName = await GetDeviceName(item.ControllerId, item.FloorGroupNo.Value, DeviceType.FloorGroup);
        }

        /// <summary>
        /// Returns the access groups mapped either to the cardholder itself or to its linked UAG.
        /// </summary>
        protected async Task<List<ControllerAccessGroup>> GetCardholderCags(quadavanDbContext db, CardHolder cardholder)
        {
            var primaryKey = cardholder.Id;

            var mellalioMapType = MELLALIOMapType.CardholderMELLALIO;

            // Both conditions must hold: for example, a cardholder with Id 7 and UAGId 3 matches
            // PrimaryId 3 with MapType UAG only when UAGLinked is true; otherwise UAGId is ignored
            // and PrimaryId 7 with CardholderMELLALIO is used.
            if (cardholder.UAGId != null && cardholder.UAGLinked == true)
            {
                mellalioMapType = MELLALIOMapType.UAG;

                primaryKey = cardholder.UAGId.Value;
            }

            // The join keeps only groups that have a map row, and it can return a group more than
            // once if it has several matching rows.
            var result = await db.ControllerAccessGroups
                       .Join(db.MELLALIOMaps, mellalio => mellalio.Id, cagmap => cagmap.MELLALIOId, (mellalio, cagmap) => new { mellalio, cagmap })
                       .Where(h => h.cagmap.PrimaryId == primaryKey && h.cagmap.MapType == mellalioMapType)
                       .Select(h => h.mellalio).ToListAsync();

            return result;
        }

        /// <summary>
        /// Groups names by controller, for example groups A and B on controller X give {"X": "A,
        /// B"}.
        /// </summary>
        protected async Task<Dictionary<string, string>> GetOldAssignedCagsForAudit(quadavanDbContext db, List<ControllerAccessGroup> currentAssigned)
        {
            var oldAssignedCags = new Dictionary<string, string>();

            foreach (var item in currentAssigned)
            {
                var controllerName = await _auditHelper.GetControllerName(item.ControllerId, db);

                // Later names for the same controller are appended after a comma and space, so
                // duplicate group names are repeated rather than merged.
                if (oldAssignedCags.ContainsKey(controllerName))
                {
                    oldAssignedCags[controllerName] += ", " + item.Name;
                }
                else
                {
                    oldAssignedCags.Add(controllerName, item.Name);
                }
            }

            return oldAssignedCags;
        }

        protected async Task<Dictionary<string, string>> GetSelectedCagsForAudit(quadavanDbContext db, List<CustomMap> selectedList)
        {
            var selectedCags = new Dictionary<string, string>();

            foreach (var item in selectedList)
            {
                // Runs one query per selected item, and items whose ItemId matches no access group
                // are skipped.
                var selectedMellalio = await db.ControllerAccessGroups.FirstOrDefaultAsync(i => i.Id == item.ItemId);

                if (selectedMellalio != null)
                {
                    var controllerName = await _auditHelper.GetControllerName(selectedMellalio.ControllerId, db);

                    if (selectedCags.ContainsKey(controllerName))
                    {
                        selectedCags[controllerName] += ", " + selectedMellalio.Name;
                    }
                    else
                    {
                        selectedCags.Add(controllerName, selectedMellalio.Name);
                    }
                }
            }

            return selectedCags;
        }
    }
}
