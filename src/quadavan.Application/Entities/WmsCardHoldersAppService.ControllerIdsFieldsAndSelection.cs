/*
 * Finds the controllers a cardholder is linked to, turns one stored custom field value into
 * display text, and preloads a checked list from access-group maps. GetControllerIds runs on a
 * database context passed in by the caller. It takes its controller ids either from the
 * cardholder's UAG maps or from the cardholder's own maps. GetFormCustomField joins field
 * definitions to mapping rows and formats the value according to the field type.
 * SetInitialListSelection first initialises the assigned list through the list service, then sends
 * back a selection built from the existing map rows.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Runtime.Validation;
using Abp.Timing;
using Abp.Zero.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.MultiTenancy;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        /// <summary>
        /// Returns one controller id for each joined map row, with no de-duplication, and an empty
        /// list when nothing matches.
        /// </summary>
        async Task<List<int>> GetControllerIds(CardHolder cardholder, quadavanDbContext db)
        {
            // UAGLinked is compared with true, so a null or false value takes the
            // direct-cardholder branch, as does a UAGId of zero or less.
            if (cardholder.UAGLinked == true && cardholder.UAGId > 0)
            {
                // UAG maps are matched on the cardholder's UAGId, and soft-deleted map rows are
                // filtered out.
                var controllers = await (from m in db.MELLALIOMaps
                                         join mellalio in db.ControllerAccessGroups on m.MELLALIOId equals mellalio.Id
                                         where (int)m.MapType == (int)MELLALIOMapType.UAG && m.PrimaryId == cardholder.UAGId && m.IsDeleted == false
                                         select mellalio.ControllerId
                         ).ToListAsync();

                return controllers;
            }
            else
            {
                // Direct maps are matched on the cardholder's own Id instead of the UAG id.
                var controllers = await (from m in db.MELLALIOMaps
                                         join mellalio in db.ControllerAccessGroups on m.MELLALIOId equals mellalio.Id
                                         where (int)m.MapType == (int)MELLALIOMapType.Cardholder && m.PrimaryId == cardholder.Id
                                         select mellalio.ControllerId
                    ).ToListAsync();

                return controllers;
            }
        }


        /// <summary>
        /// Gives back an empty CustomFieldData when no mapping row of type C links this field to
        /// this cardholder, and uses only the first match.
        /// </summary>
        async Task<CustomFieldData> GetFormCustomField(int customFieldId, int cardHolderId)
        {
            CustomFieldData customData = new CustomFieldData();

            // The anonymous-type join requires both the item id and the map type to match, so only
            // mappings of type C count.
            var custom = await (from cust in _customFieldRepository.GetAll()
                                join map in _customMapRepository.GetAll()
                                      on new { Id = cust.Id, MapType = ServiceCore.Shared.MappingType.C }
                                  equals new { Id = map.ItemId, MapType = map.MapType }
                                where cust.Id == customFieldId && map.PrimaryId == cardHolderId
                                select new
                                {
                                    CustomType = cust.CustomType,
                                    Data = map
                                }).FirstOrDefaultAsync();

            if (custom != null)
            {
                // Any type not listed here leaves customData with its properties unset.
                switch (custom.CustomType)
                {
                    case CustomDataType.Text:
                        customData.Property1 = custom.Data.Text;
                        break;
                    case CustomDataType.Number:
                        customData.Property1 = $"{custom.Data.Number}";
                        break;
                    case CustomDataType.DateTime:
                        // DateTime1 must hold a value here. The date is written day/month/year
                        // with en-AU formatting.
                        customData.Property1 = custom.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        break;
                    case CustomDataType.DateRange:
                        var dateString1 = custom.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        var dateString2 = custom.Data.DateTime2.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        // A range becomes both formatted dates joined by " - ".
                        customData.Property1 = $"{dateString1} - {dateString2}";
                        break;
                    // A PicLink fills two outputs: the text in Property1 and the date in
                    // Property2.
                    case CustomDataType.PicLink:
                        customData.Property1 = custom.Data.Text;
                        customData.Property2 = custom.Data.DateTime1.Value.ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-AU"));
                        break;
                }
            }
            return customData;
        }

        async Task SetInitialListSelection(InitListDto initListDto)
        {
            // Awaited before the selection is built, so the list is initialised before
            // UpdateSelection runs.
            await _listAppService.InitialiseAssignedList(initListDto);

            // PANEL reads MELLALIO maps; every other device type reads UAG maps.
            var mellalioMapType = initListDto.DeviceType == DeviceType.PANEL ? MELLALIOMapType.MELLALIO : MELLALIOMapType.UAG;
            // Each mapped record becomes a checked ListItem. Records with no map row of the chosen
            // type are left out rather than sent as unchecked.
            var toSet = await (from mellalio in _mellalioRepository.GetAll()
                               join cagmap in _mellalioMapRepository.GetAll()
                               on mellalio.Id equals cagmap.MELLALIOId
                               where cagmap.PrimaryId == initListDto.RecordId && (int)cagmap.MapType == (int)mellalioMapType
                               select new ListItem { Id = mellalio.Id, Checked = true }).ToListAsync();

            var selectionDto = new ListSelectionDto() { ListItems = toSet };
            // Passes only the checked items to the list service.
            await _listAppService.UpdateSelection(selectionDto);
        }


    }
}
