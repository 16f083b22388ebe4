using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.CardHolders", "Pages.Reports", "Pages.HistoryLogs")]
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        #region promote
        /// <summary>
        ///     Export filtered cardholders and cardholder-only custom field values to CSV
        ///     User-defined data and blob custom fields are excluded
        /// </summary>
        public async Task<string> ExportCardHoldersToCsvAsync(ExportCardHoldersToCsvInput input)
        {
            // 1. Reuse the exact same query + filter path as GetCardHolders
            var query = GetFilteredCardholdersQueryForCsvExport(input);

            // 2. Sorting (reuse Abp.Linq.Extensions + whitelist via the input's AllowedSorting)
            query = query
                .OrderBy(input.Sorting ?? "FirstName asc", input.AllowedSorting)
                .AsNoTracking();

            // The whole filtered set is loaded before the row limit is checked, so MaxRows bounds
            // the file, not the query. With MaxRows 5000, a 5001-row result throws.
            var cardholders = await query.ToListAsync();
            var totalCount = cardholders.Count;

            if (totalCount > input.MaxRows)
            {
                // Both counts are formatted with "N0" in the current culture; for example, 12345
                // shows as 12,345 under an English culture.
                throw new UserFriendlyException(
                    L("ExportTooManyRows", input.MaxRows.ToString("N0"), totalCount.ToString("N0")));
            }

            // 3. Batch-load UAG names for all cardholders in the result set (same pattern as GetCardholderListAsync)
            var uagIds = cardholders.Where(x => x.UAGId.HasValue).Select(x => x.UAGId.Value).Distinct().ToList();
            // This stays empty when no cardholder has a UAG, so every UagName lookup below misses
            // and falls back to an empty string.
            var uagNames = new Dictionary<int, string>();
            if (uagIds.Any())
            {
                uagNames = await _uagRepository.GetAll()
                    .Where(x => uagIds.Contains(x.Id))
                    .Select(x => new { x.Id, x.Name })
                    .ToDictionaryAsync(x => x.Id, x => x.Name);
            }

            // 4. Batch-load user-defined fields for all cardholders in the result set
            var cardholderIds = cardholders.Select(x => x.Id).ToList();
            // This is filled only when custom fields are requested. Rows without an entry get an
            // empty string, or null when the column is excluded.
            var customFieldsByCardholder = new Dictionary<int, string>();
            if (input.IncludeCustomFields && cardholderIds.Any())
            {
                // Only cardholder fields that are not blobs and whose first resource label is
                // non-blank become value columns. A field stored with an empty label array or a
                // JSON null is dropped. ResourceLabels that is not valid JSON throws JsonException
                // and stops the export.
                var customFieldDefinitions = (await _customFieldRepository.GetAll()
                        .Where(x => x.ItemType == (int)CustomDataType.CardHolder && x.CustomType != CustomDataType.Blob)
                        .Select(x => new
                        {
                            x.Id,
                            x.ResourceLabels
                        })
                        .ToListAsync())
                    .Select(x => new
                    {
                        x.Id,
                        Label = JsonSerializer.Deserialize<List<string>>(x.ResourceLabels)?.FirstOrDefault()
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Label))
                    .ToList();

                var userData = await Context.CustomMaps
                    .Where(x => x.MapType == MappingType.UserDefinedData && cardholderIds.Contains(x.PrimaryId))
                    .Select(x => new
                    {
                        ItemId = x.PrimaryId,
                        CustomFieldType = x.ItemId,
                        CustomSField = x.Text
                    })
                    .ToListAsync();

                // CustomFieldType holds the custom field id here, since it is matched against
                // definition.Id below. A missing key yields an empty group rather than throwing,
                // so a cardholder without a value gets an empty cell.
                var userDataLookup = userData
                    .ToLookup(x => (x.ItemId, x.CustomFieldType));

                var encoding = EncodingExtensions.GetEncoding(input.EncodingName);
                // A separator sent as the two characters backslash and t becomes a real tab. Any
                // other separator is used unchanged.
                var separator = input.Separator == "\\t" ? "\t" : input.Separator;

                foreach (var cardholderId in cardholderIds)
                {
                    // Values follow the order of customFieldDefinitions, so every cardholder gets
                    // the same number of cells in the same order. For example, three fields
                    // holding "A", nothing and "B", joined with ",", give "A,,B".
                    var values = customFieldDefinitions.Select(definition =>
                    {
                        // If a cardholder has several rows for one field, only the first one read
                        // is exported.
                        var value = userDataLookup[(cardholderId, definition.Id)]
                            .Select(x => x.CustomSField)
                            .FirstOrDefault() ?? string.Empty;

                        // Each value is escaped for the target encoding and separator before
                        // joining, because the joined string carries several cells in one property
                        // of the row.
                        return CsvLine.Escape(value, encoding, separator);
                    });

                    customFieldsByCardholder[cardholderId] = string.Join(separator, values);
                }
            }

            // 5. Build CSV rows & delegate to the common CSV util
            var rows = cardholders.Select(ch => new CardHolderCsvRowDto
            {
                LastName = input.IncludeLastName ? ch.LastName : null,
                FirstName = input.IncludeFirstName ? ch.FirstName : null,
                Email = input.IncludeEmail ? ch.Email : null,
                EmployeeId = input.IncludeEmployeeId ? ch.EmployeeId : null,
                DepartmentName = input.IncludeDepartment ? ch.DepartmentName : null,
                UagName = input.IncludeUag && ch.UAGId.HasValue && uagNames.TryGetValue(ch.UAGId.Value, out var uag)
                            ? uag
                            : (input.IncludeUag ? string.Empty : null),
                CustomFields = input.IncludeCustomFields
                            ? (customFieldsByCardholder.TryGetValue(ch.Id, out var customFields) ? customFields : string.Empty)
                            : null
            }).ToList();

            // Excluded columns hold null, while included but missing values hold an empty string:
            // IncludeUag with no UAG gives "", and IncludeUag false gives null. Header labels are
            // fetched only when custom fields are included.
            return await CardHolderCsvUtil.BuildAsync(
                rows,
                input.IncludeCustomFields
                    ? await GetCustomFieldLabelsAsync()
                    : new List<string>(),
                input.EncodingName,
                input.Separator
            );
        }
        /// <summary>
        ///     Filtered cardholders query for CSV export
        ///     Version is isolated from <see cref="GetCardholderListAsync"/> so future evolution (e.g.
        ///     exporting a static cardholder set, accepting DatatableResult-based input) won't disturb
        ///     this method. For now: identical to GetCardholderListAsync
        /// </summary>
        private IQueryable<CardHolderForViewDto> GetFilteredCardholdersQueryForCsvExport(ExportCardHoldersToCsvInput input)
        {
            // The arguments are positional and must stay in the parameter order of
            // GetFilteredCardholdersQuery; input.DepartmentName lands in selectDepartmentId.
            return GetFilteredCardholdersQuery(
                input.TrueFalse,
                input.SearchQuery,
                input.DepartmentName,
                input.IsEnabled,
                input.Keywords,
                input.Company,
                input.CompanyContact,
                input.CardExpireState,
                input.CardExpireRange,
                input.CardExpireDate,
                input.CDataFilterDateType,
                input.CDataFilterFromDate,
                input.CDataFilterToDate);
        }

#if false // repeat of FindControllerUser in WmsCardHoldersAppService.ControllerUserLookup.cs (the copy built, which reads the fields FindControllerUserInput has)
        /// <summary>
        ///     Get controller users
        /// </summary>
        public async Task<PagedResultDto<CardHolderForViewDto>> FindControllerUser(FindControllerUserInput input)
        {
            //Get local all uag
            var uagInControllers = await _controllerUserGroupRepository
                         .GetAll()
                         .Where(x => x.ControllerId == input.ControllerId)
                         .Select(x => x.UAGId)
                         .ToListAsync();

            //Get controllercag + localcag
            var query = (from employee in _cardHolderRepository.GetAll()
                         join department in _departmentRepository.GetAll() on employee.DepartmentId equals department.Id into departmentTable
                         from departmentOut in departmentTable.DefaultIfEmpty()
                         join uag in _uagRepository.GetAll() on employee.UAGId equals uag.Id into UAGTable
                         from UAGOut in UAGTable.DefaultIfEmpty()
                         join cagmap in _mellalioMapRepository.GetAll() on UAGOut.Id equals cagmap.UAGId into cagmapTable
                         from cagmapOut in cagmapTable.DefaultIfEmpty()
                         join mellalio in _mellalioRepository.GetAll() on cagmapOut.MELLALIOId equals mellalio.Id into mellalioTable
                         from mellalioOut in mellalioTable.DefaultIfEmpty()
                         where employee.IsDeleted == false && mellalioOut.ControllerId == input.ControllerId
                         select new CardHolderForViewDto
                         {
                             Id = employee.Id,
                             FirstName = employee.FirstName,
                             LastName = employee.LastName,
                             DepartmentId = employee.DepartmentId,
                             TimeZoneId = employee.TimeZoneId,
                             UAGId = employee.UAGId,
                             UAGName = UAGOut.Name,
                             AlternativeUagId = employee.AlternativeUagId,
                             AlternativeUagName = employee.AlternativeUagName,
                             AssociatedStatus = employee.AssociatedStatus,
                             AssociatedStatusName = "Leave it alone",
                             ActivationDate = employee.ActivationDate,
                             ExpireDate = employee.ExpireDate,
                             IsEnabled = employee.IsEnabled,
                             IsAPBAdmin = employee.IsAPBAdmin,
                             ConfirmEmail = employee.ConfirmEmail,
                             IsMobileEmConfigTemporaryAccessKey = employee.IsMobileEmConfigTemporaryAccessKey,
                             IsOfflineAccessAllowed = employee.IsOfflineAccessAllowed,
                             TrueFalse = employee.TrueFalse
                         })
                         .WhereIf(input.FilterControllerUagPriority == "MELLALIO Only", x => uagInControllers.Contains(x.UAGId.Value))
                         .WhereIf(input.FilterControllerUagPriority == "Local Only", x => !uagInControllers.Contains(x.UAGId.Value))
                         .WhereIf(input.SelectUags != null, x => input.SelectUags.Contains(x.UAGId)).Distinct();

            // The controller filter keeps only cardholders whose UAG maps to a MELLALIO on the
            // requested controller, so a cardholder without one never matches even though the
            // joins are left joins. Distinct removes the repeats produced when one UAG maps to
            // several CAGs on that controller. "MELLALIO Only" and "Local Only" must match exactly; any
            // other priority applies neither UAG filter.
            var filteredForViews = await query.OrderBy(sorting: input.Sorting ?? "firstName asc").PageBy(input).ToListAsync();
            // The total counts the same distinct query without paging.
            var totalCount = await query.CountAsync();

            // Neither this query nor the next one runs here. Each FirstOrDefault on them inside
            // the loop sends one query per listed cardholder.
            var cardholderPin = from c in _cardHolderRepository.GetAll()
                                select new
                                {
                                    c.Id,
                                    CustomPIN = c.CustomDataItems.Where(x => x.CustomType == (int)CustomDataType.PIN).Select(x => x.Data).FirstOrDefault()
                                };

            var cardholderAndUAG = from c in _cardHolderRepository.GetAll()
                                   join u in _uagRepository.GetAll() on c.UAGId equals u.Id
                                   select new
                                   {
                                       c.Id,
                                       UAGName = u.Name
                                   };

            // Only user-defined rows with CustomFieldType 23 are kept. The filter on the joined
            // row drops cardholders without such a row, and those show "-" below.
            var vendor = from employees in _cardHolderRepository.GetAll()
                         join userDefinedData in Context.UserDefinedDatas on employees.Id equals userDefinedData.ItemId
                         into employeesUserDetailsTable
                         from cardHolderUserDefinedData in employeesUserDetailsTable.DefaultIfEmpty()
                         where cardHolderUserDefinedData.CustomFieldType == 23
                         select new
                         {
                             cardHolderUserDefinedData.ItemId,
                             uddKeyFieldName = cardHolderUserDefinedData.CustomSField
                         };
            var vendorList = await vendor.ToListAsync();

            //UDF id column for header
            var customFieldListJsoned = await _customFieldRepository.GetAll().Where(x => x.ItemType == (int)CustomDataType.CardHolder && x.CustomType != CustomDataType.Blob)
                .Select(x => new { PrimaryId = x.Id, CustomType = (CustomDataType)x.CustomType, SecondaryId = x.ResourceLabels, x.DefaultValue, x.CreationTime, x.LastModificationTime }).ToListAsync();
            foreach (CardHolderForViewDto CardHolderForViewDto in filteredForViews)
            {
                // PIN and UAG name are reloaded unless both names are exactly empty strings. Null
                // names do not count as empty here, so those rows are still reloaded.
                if (!(string.Empty.Equals(CardHolderForViewDto.FirstName) && string.Empty.Equals(CardHolderForViewDto.LastName)))
                {
                    CardHolderForViewDto.CustomPIN = cardholderPin.FirstOrDefault(c => c.Id == CardHolderForViewDto.Id)?.CustomPIN;
                    CardHolderForViewDto.UAGName = cardholderAndUAG.FirstOrDefault(c => c.Id == CardHolderForViewDto.Id)?.UAGName;
                }

                CardHolderForViewDto.UddKeyFieldName = vendorList.FirstOrDefault(x => x.ItemId == CardHolderForViewDto.Id)?.uddKeyFieldName??"-";

                CardHolderForViewDto.CustomFileds = string.Empty;
                List<string> resourceLabelsList = null;
                List<UserDefinedDataDto> userDefined = new List<UserDefinedDataDto>();
                List<UserDefinedData> userDefinedDataLinq = Context.UserDefinedDatas.Where(x => x.ItemId == CardHolderForViewDto.Id && x.CustomFieldType != (int)CustomDataType.Blob).ToList();
                foreach (UserDefinedData item in userDefinedDataLinq)
                {
                    UserDefinedDataDto userDefinedDto = new UserDefinedDataDto();
                    userDefinedDto.Id = item.Id;
                    userDefinedDto.ItemType = item.ItemType;
                    userDefinedDto.ItemId = item.ItemId;
                    userDefinedDto.CustomFieldType = item.CustomFieldType;
                    userDefinedDto.CustomSField = item.CustomSField;
                    userDefinedDto.CustomMField = item.CustomMField;
                    userDefinedDto.CustomIField = item.CustomIField;
                    userDefined.Add(userDefinedDto);
                }

                // This is defined once per cardholder but only executed when a ScheduleCombo value
                // is rendered.
                var schedule = from accessLevelToSchedule in Context.AccessLevelToSchedules where accessLevelToSchedule.PrimaryId == 3882 && accessLevelToSchedule.ScheduleId != 0 select new { AccessLevelId = accessLevelToSchedule.AccessLevelId };

                foreach (var cfid in userDefined)
                {
                    UserDefinedDataDto userDefinedDataDto = userDefined.Where(x => x.Id == cfid.Id).Select(x => new UserDefinedDataDto
                    {
                        Id = x.Id,
                        CustomSField = x.CustomSField,
                        CustomIField = x.CustomIField
                    }).FirstOrDefault();

                    var customDataTypes = customFieldListJsoned.FirstOrDefault(x => x.PrimaryId == cfid.CustomFieldType);

                    if (userDefinedDataDto != null)
                    {
                        try
                        {
                            // ResourceLabels is read as a JSON array of labels. A JSON null falls
                            // back to the localized raw text, and text that is not valid JSON
                            // takes the same fallback through the catch.
                            resourceLabelsList = JsonSerializer.Deserialize<List<string>>(customDataTypes.SecondaryId) ?? new List<string> { L(customDataTypes.SecondaryId.ToString()) };
                        }
                        catch
                        {
                            resourceLabelsList = new List<string> { L(customDataTypes.SecondaryId.ToString()) };
                        }
                        // The first label names the field. An empty JSON array leaves nothing at
                        // index 0, so indexing throws ArgumentOutOfRangeException.
                        string cfLabel = resourceLabelsList[0];

                        if (!string.IsNullOrEmpty(userDefinedDataDto.CustomSField))
                        {
                            if (customDataTypes.CustomType == CustomDataType.Boolean)
                            {
                                // Only "1" or "true", in any case, shows as True; every other
                                // text, such as "yes" or "0", shows as False.
                                bool value = string.Equals(userDefinedDataDto.CustomSField, "1", StringComparison.OrdinalIgnoreCase) ||
                                             string.Equals(userDefinedDataDto.CustomSField, "true", StringComparison.OrdinalIgnoreCase);

                                CardHolderForViewDto.CustomFileds += $" {cfLabel}: {(value ? "True" : "False")}";
                            }
                            else if (customDataTypes.CustomType == CustomDataType.ScheduleCombo)
                            {
                                var gettingSchedule = schedule.ToList();
                                // The stored text is compared with the access level id written as
                                // a string, so "07" does not match id 7.
                                var finalSchedule = gettingSchedule.Where(x => userDefinedDataDto.CustomSField == x.AccessLevelId.ToString()).ToList();
                                var scheduleName = from accessLevel in Context.AccessLevels where finalSchedule.Select(x => x.AccessLevelId).Contains(accessLevel.Id) select new { accessLevel.Name };
                                // The first matching access level name is shown, or an empty
                                // string when none matches.
                                CardHolderForViewDto.CustomFileds += $" {cfLabel}: {(scheduleName.Any() ? scheduleName.Select(x => x.Name).FirstOrDefault() : string.Empty)}";
                            }
                            else
                            {
                                CardHolderForViewDto.CustomFileds += $" {cfLabel}: {userDefinedDataDto.CustomSField}";
                            }
                        }
                        else if (userDefinedDataDto.CustomIField?.Year != null && userDefinedDataDto.CustomIField?.Month != null)
                        {
                            if (customDataTypes.CustomType == CustomDataType.Date)
                            {
                                CardHolderForViewDto.CustomFileds += $" {cfLabel}: {userDefinedDataDto.CustomIField}";
                            }
                            else
                            {
                                // The output is day, abbreviated month name and four-digit year,
                                // with the month name taken from the current culture.
                                string dateOnly = userDefinedDataDto.CustomIField.Value.Date.ToString("dd-MMM-yyyy");
                                CardHolderForViewDto.CustomFileds += $" {cfLabel}: {dateOnly}";
                            }
                        }
                    }
                }

                // Any TrueFalse other than 1, including null, replaces DepartmentName with the
                // localized "UnknownDepartment" text.
                if (CardHolderForViewDto.TrueFalse != 1)
                {
                    CardHolderForViewDto.DepartmentName = L("UnknownDepartment");
                }
            }
            return new PagedResultDto<CardHolderForViewDto>(totalCount, filteredForViews);
        }
#endif

        /// <summary>
        ///     Lists cardholders for auto-suggest search
        /// </summary>
        public async Task<List<CardHolderDataDto>> SuggestCardholders(SuggestCardholdersInput input)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(input.SearchText) || input.SearchText.Length < 2)
            {
                // Blank text and single characters return no suggestions without touching the
                // database; two characters is the minimum.
                return new List<CardHolderDataDto>();
            }

            // Prefix matching in lower case; StartsWith escapes the LIKE wildcards itself
            var searchPattern = input.SearchText.ToLower();

            // Query cardholders
            var cardholders = await _cardHolderRepository.GetAll()
                .Include(x => x.Department)
                .Where(ch => ch.FirstName.ToLower().StartsWith(searchPattern) ||
                            ch.LastName.ToLower().StartsWith(searchPattern))
                .OrderByDescending(ch => ch.FirstName.ToLower().StartsWith(searchPattern))
                .OrderByDescending(ch => ch.LastName.ToLower().StartsWith(searchPattern))
                .Select(ch => new CardHolderDataDto
                {
                    Id = ch.Id,
                    FirstName = ch.FirstName,
                    LastName = ch.LastName,
                    Department = ch.Department != null ? new KeyValueLongDto
                    {
                        Key = ch.Department.Id,
                        Name = ch.Department.Name
                    } : null
                })
                .ToListAsync();

            return cardholders;
        }

        /// <summary>
        ///     Get cardholder list
        /// </summary>
        public async Task<DatatableResult> GetCardholderListAsync(DatatableResult input)
        {
            // A SelectedTrueFalse that is not a whole number passes null, so no TrueFalse filter
            // is applied.
            IQueryable<CardHolderForViewDto> query = GetFilteredCardholdersQuery(
                int.TryParse(input.SelectedTrueFalse, out int trueFalse) ? trueFalse : null,
                input.SearchQuery,
                input.SelectDepartmentId,
                input.isEnabled,
                input.Keywords,
                input.Company,
                input.CompanyContact,
                input.CardExpireState,
                input.CardExpireRange,
                input.CardExpireDate,
                input.CDataFilterDateType,
                input.CDataFilterFromDate,
                input.CDataFilterToDate);

            #region  check user and mellalio, if there is no link with this user and mellalio, then the concerning row will not be returned to user.

            // AbpAuthorize on the class requires a signed-in user, so UserId has a value here;
            // without one the cast would throw InvalidOperationException.
            int userId = (int)AbpSession.UserId;
            // 1 maps to true, any other number to false, and non-numeric text to null, which turns
            // off the TrueFalse filter in both branches below.
            bool? filterTrueFalse = int.TryParse(input.SelectedTrueFalse, out int trueFalse2) ? (trueFalse2 == 1) : null;

            Task<List<int>> hasChildrenListTask = HasChildren(userId);
            await hasChildrenListTask;
            List<int> hasChildrenList = hasChildrenListTask.Result;
            // A single entry in the list is treated as unrestricted. Otherwise the entries are
            // used as allowed department and UAG ids in the second branch below.
            bool allSelected = hasChildrenList.Count == 1;

            Task<List<UserPacket>> userPacketsForCardHolderTask = GetUserPacketsForCardholderIfNotExist();
            await userPacketsForCardHolderTask;
            List<UserPacket> userPacketsForCardHolder = userPacketsForCardHolderTask.Result;
            // A null result falls back to loading the packets through GetUserPacketsForCardholder.
            if (userPacketsForCardHolder == null)
            {
                Task<List<UserPacket>> userPacketsForCardholderTask = GetUserPacketsForCardholder().ToListAsync();
                await userPacketsForCardholderTask;
                userPacketsForCardHolder = userPacketsForCardholderTask.Result;
            }
            var userPacket = userPacketsForCardHolder;


            // Both branches keep only packets with a user number and join them to the filtered
            // cardholders on Id, so a cardholder that is no user on a controller is not listed.
            query = allSelected switch
            {
                true => (from p in userPacket
                         join c in query.WhereIf(filterTrueFalse.HasValue, x => filterTrueFalse.Equals(x.TrueFalse == 1))
                         on p.Id equals c.Id
                         where (p.UserNo != null)
                         select new
                         {
                             c
                         }).Select(x => new CardHolderForViewDto
                         {
                             Id = x.c.Id,
                             EmployeeId = x.c.EmployeeId,
                             FirstName = x.c.FirstName,
                             LastName = x.c.LastName,
                             DepartmentId = x.c.DepartmentId,
                             TimeZoneId = x.c.TimeZoneId,
                             UAGId = x.c.UAGId,
                             UAGName = x.c.UAGName,
                             AlternativeUagId = x.c.AlternativeUagId,
                             AlternativeUagName = x.c.AlternativeUagName,
                             Status = x.c.Status,
                             AssociatedStatusName = "Leave it alone",
                             StartDate = x.c.StartDate,
                             ExpireDate = x.c.ExpireDate,
                             IsEnabled = x.c.IsEnabled,
                             IsAPBAdmin = x.c.IsAPBAdmin,
                             ConfirmEmail = x.c.ConfirmEmail,
                             IsMobileEmConfigTemporaryAccessKey = x.c.IsMobileEmConfigTemporaryAccessKey,
                             IsOfflineAccessAllowed = x.c.IsOfflineAccessAllowed,
                             TrueFalse = x.c.TrueFalse
                         }).AsQueryable(),

                _ => (from p in userPacket
                      join c in query.WhereIf(filterTrueFalse.HasValue, x => filterTrueFalse.Equals(x.TrueFalse == 1))
                      on p.Id equals c.Id
                      where (p.UserNo != null)
                      && (hasChildrenList.Contains(c.DepartmentId) || hasChildrenList.Contains(c.UAGId ?? 0))
                      select new
                      {
                          // Unlike the first branch, rows are kept only when the cardholder's
                          // DepartmentId or UAGId appears in hasChildrenList.
                          c,
                          p
                      }).Select(x => new CardHolderForViewDto
                      {
                          Id = x.c.Id,
                          EmployeeId = x.c.EmployeeId,
                          FirstName = x.c.FirstName,
                          LastName = x.c.LastName,
                          DepartmentId = x.c.DepartmentId,
                          TimeZoneId = x.c.TimeZoneId,
                          UAGId = x.c.UAGId,
                          UAGName = x.c.UAGName,
                          AlternativeUagId = x.c.AlternativeUagId,
                          AlternativeUagName = x.c.AlternativeUagName,
                          Status = x.c.Status,
                          AssociatedStatusName = "Leave it alone",
                          StartDate = x.c.StartDate,
                          ExpireDate = x.c.ExpireDate,
                          IsEnabled = x.c.IsEnabled,
                          IsAPBAdmin = x.c.IsAPBAdmin,
                          ConfirmEmail = x.c.ConfirmEmail,
                          IsMobileEmConfigTemporaryAccessKey = x.c.IsMobileEmConfigTemporaryAccessKey,
                          IsOfflineAccessAllowed = x.c.IsOfflineAccessAllowed,
                          TrueFalse = x.c.TrueFalse
                      }).AsQueryable()
            };

            #endregion

            var fullAccess = false;

            //insert code checjing full access group
            if (input.SelectedMELLALIOId == 0)
            {
                var userMELLALIOList = await GetUnassignedUAGAndCardholders<CardHolder, int>(new ListCommonInput { DeviceType = DeviceType.CardHolder, Id = userId }, (selectedUAGList, SelectAllNotEqualCount) =>
                {
                    return from c in Context.CardHolders
                           where selectedUAGList.Contains((int)c.UAGId) && c.IsDeleted == false
                           select c;
                });

                // Full access is granted only when no MELLALIO is selected and the result is exactly
                // the single value 1.
                if (userMELLALIOList.Count == 1 && userMELLALIOList[0] == 1)
                {
                    fullAccess = true;
                }
            }

            // Without a sort, the list is ordered by first name ascending.
            var pagedAndFiltered = query.OrderBy(sorting: input.Sorting ?? "firstName asc", input.AllowedSorting).PageBy(input).AsNoTracking();
            var filteredForViews = pagedAndFiltered.ToList();
            // With full access, the total counts every cardholder in the repository rather than
            // the filtered query.
            var totalCount = fullAccess == true ? await _cardHolderRepository.GetAll().CountAsync() : query.Count();

            var cardholderPin = from c in _cardHolderRepository.GetAll()
                                select new
                                {
                                    c.Id,
                                    CustomPIN = Context.CustomMaps.Where(x => x.MapType == MappingType.Cardholder && x.PrimaryId == c.Id && Context.CustomFields.Any(f => f.Id == x.ItemId && f.CustomType == CustomDataType.PIN)).Select(x => x.Text).FirstOrDefault()
                                };

            var cardholderAndUAG = from c in _cardHolderRepository.GetAll()
                                   join u in _uagRepository.GetAll() on c.UAGId equals u.Id
                                   select new
                                   {
                                       c.Id,
                                       UAGName = u.Name
                                   };

            //UDF id column for header
            var customFieldListJsoned = await _customFieldRepository.GetAll().Where(x => x.ItemType == (int)CustomDataType.CardHolder && x.CustomType != CustomDataType.Blob)
                .Select(x => new { PrimaryId = x.Id, CustomType = (CustomDataType)x.CustomType, SecondaryId = x.ResourceLabels, x.CreationTime, x.LastModificationTime }).ToListAsync();
            foreach (var item in filteredForViews)
            {
                if (!(string.Empty.Equals(item.FirstName) && string.Empty.Equals(item.LastName)))
                {
                    item.CustomPIN = cardholderPin.FirstOrDefault(c => c.Id == item.Id)?.CustomPIN;
                    item.UAGName = cardholderAndUAG.FirstOrDefault(c => c.Id == item.Id)?.UAGName;
                }

                item.CustomFieldsInfo = string.Empty;
                List<string> resourceLabelsList = null;
                List<UserDefinedDataDto> userDefined = new List<UserDefinedDataDto>();
                List<CustomMap> userDefinedDataLinq = Context.CustomMaps.Where(x => x.MapType == MappingType.Cardholder && x.PrimaryId == item.Id && Context.CustomFields.Any(f => f.Id == x.ItemId && f.CustomType != CustomDataType.Blob)).ToList();
                foreach (CustomMap customMap in userDefinedDataLinq)
                {
                    UserDefinedDataDto userDefinedDto = new UserDefinedDataDto();
                    userDefinedDto.Id = customMap.Id;
                    userDefinedDto.UserDefinedDataId = customMap.ItemId;
                    userDefinedDto.Text = customMap.Text;
                    userDefinedDto.Number = customMap.Number;
                    userDefinedDto.DateTime1 = customMap.DateTime1;
                    userDefined.Add(userDefinedDto);
                }

                var schedule = from accessLevelToSchedule in Context.MELLALIOMaps where accessLevelToSchedule.PrimaryId == 3882 && accessLevelToSchedule.MELLALIOId != 0 select new { AccessLevelId = accessLevelToSchedule.MELLALIOId };

                foreach (var cfid in userDefined)
                {
                    UserDefinedDataDto userDefinedDataDto = userDefined.Where(x => x.Id == cfid.Id).Select(x => new UserDefinedDataDto
                    {
                        Id = x.Id,
                        Text = x.Text,
                        DateTime1 = x.DateTime1
                    }).FirstOrDefault();

                    var customDataTypes = customFieldListJsoned.FirstOrDefault(x => x.PrimaryId == cfid.UserDefinedDataId);

                    if (userDefinedDataDto != null)
                    {
                        try
                        {
                            resourceLabelsList = JsonSerializer.Deserialize<List<string>>(customDataTypes.SecondaryId) ?? new List<string> { L(customDataTypes.SecondaryId.ToString()) };
                        }
                        catch
                        {
                            resourceLabelsList = new List<string> { L(customDataTypes.SecondaryId.ToString()) };
                        }
                        var cfLabel = resourceLabelsList[0];

                        if (!string.IsNullOrEmpty(userDefinedDataDto.Text))
                        {
                            if (customDataTypes.CustomType == CustomDataType.Boolean)
                            {
                                var value = string.Equals(userDefinedDataDto.Text, "1", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(userDefinedDataDto.Text, "true", StringComparison.OrdinalIgnoreCase);

                                item.CustomFieldsInfo += $" {cfLabel}: {(value ? "True" : "False")}";
                            }
                            else if (customDataTypes.CustomType == CustomDataType.ScheduleCombo)
                            {
                                var gettingSchedule = schedule.ToList();
                                var finalSchedule = gettingSchedule.Where(x => userDefinedDataDto.Text == x.AccessLevelId.ToString()).ToList();
                                var scheduleName = from accessLevel in Context.ControllerAccessGroups where finalSchedule.Select(x => x.AccessLevelId).Contains(accessLevel.Id) select new { accessLevel.Name };
                                item.CustomFieldsInfo += $" {cfLabel}: {(scheduleName.Any() ? scheduleName.Select(x => x.Name).FirstOrDefault() : string.Empty)}";
                            }
                            else
                            {
                                item.CustomFieldsInfo += $" {cfLabel}: {userDefinedDataDto.Text}";
                            }
                        }
                        else if (userDefinedDataDto.DateTime1?.Year != null && userDefinedDataDto.DateTime1?.Month != null)
                        {
                            if (customDataTypes.CustomType == CustomDataType.Date)
                            {
                                item.CustomFieldsInfo += $" {cfLabel}: {userDefinedDataDto.DateTime1}";
                            }
                            else
                            {
                                string dateOnly = userDefinedDataDto.DateTime1.Value.Date.ToString("dd-MMM-yyyy");
                                item.CustomFieldsInfo += $" {cfLabel}: {dateOnly}";
                            }
                        }
                    }
                }

                if (item.TrueFalse != 1)
                {
                    item.DepartmentName = L("UnknownDepartment");
                }
            }

            // Draw is echoed back so the datatable client can match this response to its request.
            return new DatatableResult(input.Draw, totalCount, filteredForViews);
        }

        /// <summary>
        /// Applies all filter conditions from the input to produce a filtered, projected cardholders query.
        /// This is the single, shared filter path used by:
        ///   - <see cref="GetCardholderListAsync"/>  (datatable list + key + destination pickers)
        ///   - <see cref="GetFilteredCardholdersQueryForCsvExport"/>  (CSV export — intentionally for future evolution)
        /// </summary>
        private IQueryable<CardHolderForViewDto> GetFilteredCardholdersQuery(
            int? trueFalse,
            string searchQuery,
            int? selectDepartmentId,
            bool? isEnabled,
            string keywords,
            string company,
            string companyContact,
            string cardExpireState,
            int? cardExpireRange,
            DateTime? cardExpireDate,
            int? cDataFilterDateType,
            DateTime? cDataFilterFromDate,
            DateTime? cDataFilterToDate)
        {
            // These filters run on the cardholder entity before the joins, so they can use
            // Keywords and CompanyContact, which the projection does not carry. trueFalse only
            // separates 1 from everything else, so 0 and 2 select the same rows. Text filters are
            // trimmed and compared in lower case, so "  acme " finds "ACME Ltd".
            return (from employee in _cardHolderRepository.GetAll()
                        .WhereIf(trueFalse.HasValue, x => (x.TrueFalse == 1) == (trueFalse == 1))
                        .WhereIf(!string.IsNullOrEmpty(keywords), x => x.Keywords.ToLower().Contains(keywords.Trim().ToLower()))
                        .WhereIf(!string.IsNullOrEmpty(company), x => x.CompanyName.ToLower().Contains(company.Trim().ToLower()))
                        .WhereIf(!string.IsNullOrEmpty(companyContact), x => x.CompanyContact.ToLower().Contains(companyContact.Trim().ToLower()))
                    join department in _departmentRepository.GetAll() on employee.DepartmentId equals department.Id into departmentTable
                    from departmentOut in departmentTable.DefaultIfEmpty()
                    join uag in _uagRepository.GetAll() on employee.UAGId equals uag.Id into UAGTable
                    from uagOut in UAGTable.DefaultIfEmpty()
                    where employee.IsDeleted == false

                    select new CardHolderForViewDto
                    {
                        // UAGName stays null for cardholders without a UAG because of the left
                        // join.
                        Id = employee.Id,
                        EmployeeId = employee.EmployeeId,
                        FirstName = employee.FirstName,
                        LastName = employee.LastName,
                        DepartmentId = employee.DepartmentId ?? 0,
                        TimeZoneId = employee.TimeZoneId,
                        UAGId = employee.UAGId,
                        UAGName = uagOut.Name,
                        AlternativeUagId = employee.AlternativeUagId,
                        AlternativeUagName = employee.AlternativeUagName,
                        Status = employee.Status,
                        AssociatedStatusName = "Leave it alone",
                        StartDate = employee.StartDate,
                        ExpireDate = employee.ExpireDate,
                        IsEnabled = employee.IsEnabled,
                        IsAPBAdmin = employee.IsAPBAdmin,
                        ConfirmEmail = employee.ConfirmEmail,
                        IsMobileEmConfigTemporaryAccessKey = employee.IsMobileEmConfigTemporaryAccessKey,
                        IsOfflineAccessAllowed = employee.IsOfflineAccessAllowed,
                        TrueFalse = employee.TrueFalse,
                        PhotoTimestamp = employee.PhotoTimestamp,
                        PhotoId = employee.PhotoId,
                        CompanyName = employee.CompanyName,
                        LastModified = employee.LastModificationTime,
                        CreationTime = employee.CreationTime
                    }).Where(x => string.IsNullOrEmpty(searchQuery) || x.FirstName.ToLower().Contains(searchQuery.ToLower().Trim()) || x.LastName.ToLower().Contains(searchQuery.ToLower())).WhereIf(selectDepartmentId != null, x => selectDepartmentId == x.DepartmentId)
                   .WhereIf(isEnabled != null, x => isEnabled == x.IsEnabled)
                   .WhereIf(!string.IsNullOrEmpty(cardExpireState), x => (int)x.Status == Convert.ToInt32(cardExpireState))
                   .WhereIf((cardExpireRange != 0 && cardExpireRange != null && cardExpireDate != null), x => x.ExpireDate <= DateTime.Now.AddDays(-(double)cardExpireRange))
                   .WhereIf(cardExpireDate != null, x => x.ExpireDate.HasValue && x.ExpireDate.Value.Date <= cardExpireDate.Value.Date)

                   #region Filter CDF
                   .WhereIf(cDataFilterDateType == 1, x => x.ExpireDate >= cDataFilterFromDate && x.ExpireDate <= cDataFilterToDate)
                   .WhereIf(cDataFilterDateType == 9, x => x.LastModified != null && x.LastModified.Value.Date <= DateTime.Now.AddDays(-(double)cardExpireRange))
                   .WhereIf(cDataFilterDateType == 10, x => x.CreationTime >= cDataFilterFromDate && x.CreationTime <= cDataFilterToDate)
                   .WhereIf(cDataFilterDateType == 11, x => x.LastModified >= cDataFilterFromDate && x.LastModified <= cDataFilterToDate)
                   #endregion
                   ;
        }

        /// <summary>
        ///     Delete Cardholder
        /// </summary>
        public async Task DeleteCardholderAsync(EntityDto input)
        {
            try
            {
                // Loading first makes an unknown id fail before the default UAG step runs, since
                // GetAsync throws for a missing entity.
                var cardholder = await _cardHolderRepository.GetAsync(input.Id);
                await SetDefaultUAGIfdelete(cardholder);
                await _cardHolderRepository.DeleteAsync(input.Id);

            }
            catch (Exception err)
            {
                // Every failure, including a missing cardholder, reaches the caller as a
                // UserFriendlyException carrying the original message.
                throw new UserFriendlyException(err.Message, L(err.ToString()));
            }
        }

        /// <summary>
        ///     Get cardholder by keyword
        /// </summary>
        public async Task<List<KeyValueUserDto>> GetCardholderByKeyword()
        {
            // Returns every cardholder, with no filter or paging.
            return await _cardHolderRepository.GetAll().Select(x => new KeyValueUserDto { Id = x.Id, FirstName = x.FirstName, LastName = x.LastName }).ToListAsync();
        }

        /// <summary>
        ///     Get cardholders
        /// </summary>
        public async Task<List<KeyValueUserDto>> GetCardholder()
        {
            return await _cardHolderRepository.GetAll().Select(x => new KeyValueUserDto { Id = x.Id, FirstName = x.FirstName, LastName = x.LastName }).ToListAsync();
        }

        /// <summary>
        /// Collects the custom field ids required by every MELLALIO mapped to input.Pid and passes them
        /// along when building the field values as JSON.
        /// </summary>
        public async Task<string> GetCardholderCustomFieldData(GetCardholderCustomFieldDataForEditInput input)
        {
            List<int> customFieldsRequiredByGroup = new List<int>();
            var mellalioAndUAG = from mellalio in _mellalioRepository.GetAll()
                            join cagmap in _mellalioMapRepository.GetAll() on mellalio.Id equals cagmap.MELLALIOId
                            where cagmap.PrimaryId == input.Pid && mellalio.IsDeleted == false
                            select mellalio;

            var cagsAndUags = mellalioAndUAG.ToList();

            foreach (var mellalio in cagsAndUags)
            {
                // The marker "_0_0_0_" anywhere in RequiredUserDefinedInformation means every
                // non-blob cardholder field is required. Otherwise the text is split on "_0_0_"
                // and ids above zero are kept, so "5_0_0_7" gives 5 and 7. A piece that is empty
                // or not a number throws FormatException, and a null value throws before
                // splitting. Ids repeated across CAGs are added again.
                customFieldsRequiredByGroup.AddRange(mellalio.RequiredUserDefinedInformation.Contains("_0_0_0_") ? from customFields in Context.CustomFields where customFields.ItemType == (int)CustomDataType.CardHolder && customFields.CustomType != CustomDataType.Blob select customFields.Id : mellalio.RequiredUserDefinedInformation.Split("_0_0_").Select(st => Convert.ToInt32(st)).Where(x => x > 0).ToList());
            }

            var model = new CardHolderCustomFieldDto { CustomFields = await GetCustomFieldsAndValuesAsJson(input.Pid, CustomDataType.CardHolder, CustomAccessType.Management, input.IncludeHidden, customFieldsRequiredByGroup: customFieldsRequiredByGroup) };

            return model.CustomFields;
        }

        /// <summary>
        /// Order matters here. Group membership and packet checks run first, the stored activation
        /// date is read before the mapping overwrites it, and the UAG is written and saved before
        /// group membership is refreshed again.
        /// </summary>
        protected virtual async Task UpdateCardholderForEdit(CardHolderForEditDto cardholderInput)
        {
            // A UAGId of 0 leaves group membership alone.
            if (cardholderInput.CardHolderDto.UAGId > 0)
            {
                int newAssignUagId = cardholderInput.CardHolderDto.UAGId.Value;
                await AddSpecificCardholderToPAUserGroup((int)cardholderInput.CardHolderDto.Id, newAssignUagId);
            }

            if (cardholderInput.IsOfflineAccessAllowed)
            {
                await CheckUserExistInCardholderPacket((int)cardholderInput.CardHolderDto.Id);
            }

            // The stored activation date is read before ObjectMapper.Map below overwrites the
            // entity, so the comparison sees the old value. An unknown id makes
            // FirstOrDefaultAsync return null, and reading ActivationDate then throws
            // NullReferenceException.
            DateTime? originalActivationDate = (await _cardHolderRepository.FirstOrDefaultAsync((int)cardholderInput.CardHolderDto.Id)).StartDate;
            DateTime? newActivationDate = cardholderInput.StartDate;
            if (originalActivationDate != newActivationDate)
            {
                await SendActivateChangedToAssociatedUg((int)cardholderInput.CardHolderDto.Id, newActivationDate);
            }

            if (cardholderInput.Keywords != null)
            {
                // Keywords are split on a comma followed by a space only, so "a,b" stays a single
                // keyword.
                IEnumerable<string> keyword = (cardholderInput.Keywords).Split(", ").ToList();
                await UpdateKeyword((int)cardholderInput.CardHolderDto.Id, keyword);
            }

            if (cardholderInput.CardHolderDto.Notes != null)
            {
                await UpdateNote((int)cardholderInput.CardHolderDto.Id, cardholderInput.CardHolderDto.Notes);
            }

            if (cardholderInput.TimeZoneId != 0)
            {
                // ExecuteUpdateAsync writes straight to the database outside the change tracker,
                // before the entity is loaded and mapped below.
                await Context.CardHolders.Where(x => x.Id == (int)cardholderInput.CardHolderDto.Id).ExecuteUpdateAsync(x => x.SetProperty(p => p.TimeZoneId, cardholderInput.TimeZoneId));
            }

            var cardholder = await _cardHolderRepository.GetAll().Where(x => x.Id == (int)cardholderInput.CardHolderDto.Id).FirstOrDefaultAsync();
            ObjectMapper.Map(cardholderInput, cardholder);

            // Saves the mapped fields before the UAG is set separately below.
            await CurrentUnitOfWork.SaveChangesAsync();

            if (cardholderInput.CardHolderDto.UAGId > 0)
            {
                int newAssignUagId = cardholderInput.CardHolderDto.UAGId.Value;

                var cardholderInsideDb = await _cardHolderRepository.FirstOrDefaultAsync((int)cardholderInput.CardHolderDto.Id);
                cardholderInsideDb.UAGId = newAssignUagId;
                // Saved before AddSpecificCardholderToPAUserGroup, so the stored row already
                // carries the new UAG.
                await Context.SaveChangesAsync();

                await AddSpecificCardholderToPAUserGroup((int)cardholderInput.CardHolderDto.Id, newAssignUagId);
            }

            await UpdateUserDefinedField(CustomDataType.CardHolder, (int)cardholderInput.CardHolderDto.Id, cardholderInput.CardHolderDto.UserDefinedDataDtos);

            // A company name without a contact creates a contact and links it. With a contact,
            // only the clipping rule is updated.
            if (cardholderInput.CompanyName != null && cardholderInput.CompanyContact == null)
            {
                var assignedCompanyContact = await CreateNewCompanyContact((int)cardholderInput.CardHolderDto.Id, cardholderInput.CompanyName, cardholder, false);
                await UpdateClippingRule((int)cardholderInput.CardHolderDto.Id, cardholderInput.CompanyName);
                await UpdateCompanyContactId((int)cardholderInput.CardHolderDto.Id, assignedCompanyContact);
            }
            else if (cardholderInput.CompanyName != null && cardholderInput.CompanyContact != null)
            {
                await UpdateClippingRule((int)cardholderInput.CardHolderDto.Id, cardholderInput.CompanyName);
            }
            else
            {
                cardholderInput.CompanyName = null;
            }

            // Two notification schedules are queued for the same expire date: daily with index 1
            // and last argument 15, and daily with index 5 and last argument 13. Nothing is queued
            // when ExpireDate is null.
            if (cardholderInput.ExpireDate != null)
            {
                RepetitionInfo expireRepInfo = new()
                {
                    RepetitionInterval = (int)ScheduledRepetitionInterval.Daily,
                    RepetitionIndex = 1
                };

                await SendExpiredNotificationEvent((int)cardholderInput.CardHolderDto.Id, cardholderInput.ExpireDate.Value, expireRepInfo, 15);

                RepetitionInfo expiredRepInfo = new()
                {
                    RepetitionInterval = (int)ScheduledRepetitionInterval.Daily,
                    RepetitionIndex = 5
                };

                await SendExpiredNotificationEvent((int)cardholderInput.CardHolderDto.Id, cardholderInput.ExpireDate.Value, expiredRepInfo, 13);
            }
        }

        protected virtual async Task CreateCardholder(CardHolderForEditDto cardholderInput)
        {
            // The mapped entity is the one inserted, so later steps read its values rather than
            // the input's.
            CardHolder cardholder = ObjectMapper.Map<CardHolder>(cardholderInput);

            // Group membership for the UAG is handled before the cardholder row exists.
            var task = AddCardholderToPAUserGroupAsync(cardholder.UAGId);

            await task;

            // Falls back to 0 when no time zone is named "Default".
            cardholder.TimeZoneId = (from timezone in Context.Devices where timezone.Type == DeviceType.Timezone && timezone.Name == "Default" select timezone.Id).FirstOrDefault();

            #region Creating cardholder template or not
            if (cardholderInput.IdempotencyKey == null)
            {
                // A freshly generated GUID cannot match any stored key, so the duplicate check
                // below only matters when the client supplied its own key.
                cardholder.IdempotencyKey = Guid.NewGuid().ToString();
            }
            CardHolder existing = null;
            var existingCardholders = Context.CardHolders.Where(x => x.IdempotencyKey == cardholder.IdempotencyKey).ToList();
            if (existingCardholders.Any())
            {
                foreach (var existingCardholder in existingCardholders)
                {
                    // Only a row with the same key created under 5 seconds ago counts as a
                    // duplicate. A resend after 3 seconds skips the insert; one after 6 seconds
                    // creates a second cardholder.
                    if ((Clock.Now - existingCardholder.CreationTime).TotalSeconds < 5)
                    {
                        existing = existingCardholder;
                        break;
                    }
                }
            }
            #endregion

            // Adding entry to Cardholder Table
            if (existing == null)
            {
                await _cardHolderRepository.InsertAsync(cardholder);
            }

            // Saving here gives the new row its Id, which every later step keys on: company
            // contact, packets, notifications, photo and custom data.
            await CurrentUnitOfWork.SaveChangesAsync();


            // Same company handling as in the edit path, run after the insert so cardholder.Id is
            // set.
            if (cardholder.CompanyName != null && cardholder.CompanyContact == null)
            {
                var assignedCompanyContact = await CreateNewCompanyContact(cardholder.Id, cardholder.CompanyName, cardholder, true);
                await UpdateClippingRule(cardholder.Id, cardholder.CompanyName);
                await UpdateCompanyContactId(cardholder.Id, assignedCompanyContact);
            }
            else if (cardholder.CompanyName != null && cardholder.CompanyContact != null)
            {
                await UpdateClippingRule(cardholder.Id, cardholder.CompanyName);
            }

            _cardholderId = cardholder.Id;

            if (cardholderInput.IsOfflineAccessAllowed)
            {
                await CheckUserExistInCardholderPacket(cardholder.Id);
            }

            if (cardholder.ExpireDate != null)
            {
                RepetitionInfo expireRepInfo = new()
                {
                    RepetitionInterval = (int)ScheduledRepetitionInterval.Daily,
                    RepetitionIndex = 1
                };

                await SendExpiredNotificationEvent(cardholder.Id, cardholder.ExpireDate.Value, expireRepInfo, 15);

                RepetitionInfo expiredRepInfo = new()
                {
                    RepetitionInterval = (int)ScheduledRepetitionInterval.Daily,
                    RepetitionIndex = 5
                };

                await SendExpiredNotificationEvent(cardholder.Id, cardholder.ExpireDate.Value, expiredRepInfo, 13);
            }

            if (cardholderInput.AvatarImg != null)
            {
                CardHolderPhotoIdAssign(cardholder, CustomDataType.Photo, cardholderInput.AvatarImg);

            }

            if(cardholderInput.AutoGenerate == true)
            {
                var imagePath = await GenerateAvatarImg(cardholder.Id, cardholderInput.Salutation, true);

                if (imagePath != null)
                {
                    byte[] imgBytes = File.ReadAllBytes(imagePath);
                    // The salutation "Mr" is stored as jpg; any other salutation is stored as png.
                    string imageType = cardholderInput.Salutation == "Mr" ? "jpg" : "png";
                    CardHolderPhotoIdAssign(cardholder, CustomDataType.Photo, new CardHolderAvatarDtoBase64String() { Picture = Convert.ToBase64String(imgBytes), ImageType = imageType });
                }
            }

            // Saves the photo assignment before custom data and blobs are added.
            await CurrentUnitOfWork.SaveChangesAsync();

            // Adding entry to Custom Data Table
            if (cardholderInput.CardHolderDto.UserDefinedDataDtos != null)
            {
                await AddCustomData(CustomDataType.CardHolder, cardholder.Id, cardholderInput.CardHolderDto.UserDefinedDataDtos);
            }

            if (cardholderInput.CustomBlobFields != null)
            {
                await AddCustomBlob(cardholder.Id, cardholderInput.CustomBlobFields);
            }

            // Both an alternative UAG id and a name are needed. The update is written directly,
            // and a disabled conditional access zone map is added for the cardholder's UAG. The
            // (int) cast of cardholder.UAGId throws when the cardholder has no UAG.
            if (cardholderInput.AlternativeUagId != 0 && cardholderInput.AlternativeUagName != null)
            {
                await Context.CardHolders.Where(x => x.Id == cardholder.Id).ExecuteUpdateAsync(c => c.SetProperty(x => x.AlternativeUagId, x => cardholderInput.AlternativeUagId).SetProperty(x => x.AlternativeUagName, x => cardholderInput.AlternativeUagName));
                {
                    // Create conditional access zone map    
                    var conditionalAccessZoneMap = new ConditionalAccessZoneMap
                    {
                        CardholderId = cardholder.Id,
                        AlternativeUagId = cardholderInput.AlternativeUagId,
                        ConditionalAccessCondition = ConditionalAccessCondition.OutOfNormalArea,
                        DestinationDepartmentOrUAGId1 = (int)cardholder.UAGId,
                        DestinationDepartmentOrUAGName1 = cardholderInput.SelectUAGName,
                        DestinationDepartmentOrUAGId2 = 0,
                        DestinationDepartmentOrUAGName2 = "-",
                        UnlockIndex = ConditionalAccessUnlockCondition.AlwaysRemainUnlocked,
                        GatewayLocation = 0,
                        GatewayLocationName = "-",
                        MovementTrigger = ConditionalAccessMovementTrigger.NumberOfInvalidReads,
                        DefaultStatus = ConditionalAccessDefaultStatus.LeaveItAlone,
                        IsEnabled = false
                    };

                    await Context.ConditionalAccessZoneMaps.AddAsync(conditionalAccessZoneMap);
                    await Context.SaveChangesAsync();
                }
            }
        }
        #endregion

        /// <summary>
        ///     Process LDAP synced cardholders
        /// </summary>
        public async Task LdapProcess2(int tenantId)
        {
        }

        /// <summary>
        ///     Maps the custom field columns of an import header row to their custom fields
        /// </summary>
        private async Task<Dictionary<int, (int, CustomDataType)>> MapImportCustomFieldColumnsAsync(string[] headers)
        {
            // Keys are zero-based header column indexes; values are the matched field id and type.
            var columnFields = new Dictionary<int, (int, CustomDataType)>();
            var columnHeaders = new Dictionary<int, string>();
            // Only columns 13 to 22 inclusive are read, ten at most. A header row with 16 entries
            // yields columns 13, 14 and 15.
            for (var column = 13; column <= 22 && column < headers.Length; column++)
            {
                columnHeaders[column] = headers[column].Trim();
            }

            if (columnHeaders.Count == 0)
            {
                // Headers too short to reach column 13 skip the database read.
                return columnFields;
            }

            // Fields of every item type are loaded and compared.
            var customFields = await _customFieldRepository.GetAll()
                .Select(cf => new { cf.Id, cf.CustomType, cf.ResourceLabels })
                .ToListAsync();

            foreach (var columnHeader in columnHeaders)
            {
                var found = false;
                foreach (var customField in customFields)
                {
                    // ResourceLabels that is not valid JSON throws JsonException and stops the
                    // mapping.
                    var labels = JsonSerializer.Deserialize<List<string>>(customField.ResourceLabels);
                    var label = labels != null && labels.Count > 0 ? L(labels[0]) : null;
                    // Matching uses the localized first label, ignoring case. When labels repeat,
                    // the first field that matches wins.
                    if (label != null && label.Equals(columnHeader.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        columnFields[columnHeader.Key] = (customField.Id, customField.CustomType);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // A single unmatched column stops the whole import, naming the header text.
                    throw new UserFriendlyException(L("ImportCustomFieldNotFound", columnHeader.Value));
                }
            }

            return columnFields;
        }

        /// <summary>
        ///     Queues removal of the cardholder from controllers that the new user access group doesn't reach
        /// </summary>
        private async Task AddUserDeletePacketsForNewUagAsync(int cardHolderId, int newUagId)
        {
            // These are the controllers reached by the new UAG: MELLALIO maps of type CardHolder whose
            // PrimaryId is the new UAG. The anonymous types on both sides need matching member
            // names and types for the composite join.
            var newUagQuery = from cagmap in _mellalioMapRepository.GetAll()
                              join mellalio in _mellalioRepository.GetAll()
                              on new { Id = cagmap.MELLALIOId, cagmap.MapType, cagmap.PrimaryId }
                              equals new { mellalio.Id, MapType = MELLALIOMapType.CardHolder, PrimaryId = newUagId }
                              select mellalio.ControllerId;

            // Packets with no UserNo are skipped. All others on controllers outside that set are
            // added to _userDeletePacket; nothing is sent here.
            var userPackets = await GetUserPacketsForCardholder(cardHolderId)
                .Where(user => user.UserNo != null && !newUagQuery.Contains(user.ControllerId))
                .ToListAsync();

            _userDeletePacket.AddRange(userPackets);
        }
    }
}
