using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using System;
using System.IO;
using quadavan.Storage;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Domain.Uow;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.Core;
using quadavan.Core.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using quadavan.ServiceCore.Messages;
using Abp.Runtime.Session;
using System.Text.Json;
using quadavan.EntityFrameworkCore;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        public async Task<int> CreateUAG(CreateOrEditUAGDto input)
        {
            // An id of zero or less from the save is treated as a failed create, and no MELLALIO
            // mappings are written.
            var retId = (await _wmsUAGsAppService.CreateOrEdit(input)).Value;
            if (retId <= 0)
                throw new UserFriendlyException((int)quadavan.ServiceCore.Shared.ErrorCode.InvalidParameter, L("InvalidParameter"));

            // Each selected MELLALIO is mapped with the new UAG as PrimaryId. An empty selection
            // creates the UAG with no CAGs.
            foreach (int mellalioId in await _listAppService.GetSelectedList())
            {
                _logger.LogInformation("Add MELLALIO {id} into UAG {cid}", mellalioId, retId);

                var newMap = new MELLALIOMap()
                {
                    MELLALIOId = mellalioId,
                    MapType = MELLALIOMapType.MELLALIOToOperator,
                    PrimaryId = retId,
                };

                await _mellalioMapRepository.InsertOrUpdateAsync(newMap);
            }
            return retId;
        }

        /// <summary>
        /// The region filter and selection are initialised before the rest, because later
        /// select-all work relies on them being prepared.
        /// </summary>
        private async Task PrepareDevicesQuery(ListCommonInput input)
        {
            // It can set region filter and perform select All on the query later as it is prepared
            await InitRegionFilterAndSelection();

            // Step 1: Get the list of region IDs that have children from the mapping repository
            _hasChildrenList = await GetListRegionsHaveChildrenQuery(_regionMapRepository).ToListAsync();

            // Step 2: Assign _filterTrueFalse if the filter contains specific keywords
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                // The filter matches when it is a substring of "true", so "t", "ru" or "true" set
                // the flag; it is compared lower-cased, so "TRUE" matches too.
                if ("true".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = true;
                }

                // Runs after the "true" check, so a filter found in both words, such as "e", ends
                // up as false. A filter found in neither leaves _filterTrueFalse unchanged.
                if ("false".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = false;
                }
            }
        }

        private async Task<IQueryable<DeviceDto>> GetAllRegionsAssignedQuery(ListCommonInput input)
        {
            // Sets the operator's region filter (_fitleredRegionIds, null for full access).
            await PrepareDevicesQuery(input);

            var deviceQuery = from map in _regionMapRepository.GetAll()
                                  .Where(r => r.MapType == RegionMapType.CardHolder && r.PrimaryId == input.Id)
                              join device in _regionRepository.GetAll() on map.RegionId equals device.Id
                              // Only the operator's regions, so that only those can be assigned
                              where _fitleredRegionIds == null || _fitleredRegionIds.Contains(device.Id) || device.Internal == true
                              select new DeviceDto
                              {
                                  Id = device.Id,
                                  Name = device.Internal == false ? device.Name : "No Region",
                                  Description = device.Notes ?? string.Empty
                              };

            return deviceQuery;
        }
        private async Task<IQueryable<DeviceDto>> GetAllRegionsUnassignedQuery(ListCommonInput input)
        {
            await PrepareDevicesQuery(input);

            var assignedMaps = _regionMapRepository.GetAll()
                                .Where(x => x.MapType == RegionMapType.CardHolder && x.PrimaryId == input.Id);
            var deviceQuery = _regionRepository.GetAll()
                                .Where(device => !assignedMaps.Any(m => m.RegionId == device.Id))
                                // Only the operator's regions
                                .Where(device => _fitleredRegionIds == null || _fitleredRegionIds.Contains(device.Id) || device.Internal == true)
                                .Select(device => new DeviceDto
                                {
                                    Id = device.Id,
                                    Name = device.Internal == false ? device.Name : "No Region",
                                    Description = device.Notes ?? string.Empty
                                });

            return deviceQuery;
        }
        protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            // Only regions have a query. Any other device type runs with an empty query and gives
            // an empty page.
            IQueryable<DeviceDto> deviceQuery = Enumerable.Empty<DeviceDto>().AsQueryable();

            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    deviceQuery = await GetAllRegionsAssignedQuery(input);
                    break;
                default:
                    break;
            }

            // Using the extended method, execute the Assigned Query.
            return await ProcessResponseAsync(input, deviceQuery);
        }


        protected override async Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
        {
            IQueryable<DeviceDto> deviceQuery = Enumerable.Empty<DeviceDto>().AsQueryable();

            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    deviceQuery = await GetAllRegionsUnassignedQuery(input);
                    break;
                default:
                    break;
            }

            // Using the extended method, execute the Unassigned Query.
            return await ProcessResponseAsync(input, deviceQuery);
        }

        /// <summary>
        /// User Story: 6060
        /// To perform select all operation for the 'Regions' in the cardholder <i>Edit</i> pop-up
        /// </summary>
        /// <param name="input"></param>
        /// <returns>Number of Regions that are selected</returns>
        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            // Device types other than Region select nothing and report zero.
            int regionsCount = 0;
            switch (input.DeviceType)
            {
                case DeviceType.Region:
                    regionsCount = await SelectAllAssignedRegions(input);
                    break;
                default:
                    break;
            }

            return regionsCount;
        }

        protected override async Task<bool> AssignSelectedItems(int cardholderId, DeviceType deviceType)
        {
            // Only regions can be assigned here. Other types report false without a change.
            bool isAssigned = false;
            switch (deviceType)
            {
                case DeviceType.Region:
                    isAssigned = await AssignSelectedRegions(cardholderId);
                    break;
                default:
                    break;
            }
            return isAssigned;
        }

        protected override async Task<bool> UnassignSelectedItems(int cardholderId, DeviceType deviceType)
        {
            bool isUnassigned = false;
            switch (deviceType)
            {
                case DeviceType.Region:
                    isUnassigned = await UnassignSelectedRegions(cardholderId);
                    break;
                default:
                    break;
            }
            return isUnassigned;
        }

#if false // repeat of FindControllerUser in WmsCardHoldersAppService.ControllerUserLookup.cs (the copy built, which reads the fields FindControllerUserInput has)
        public async Task<int> FindControllerUser(FindControllerUserInput input)
        {
            return await FindUserAccess(input.Id, input.ControllerId);
        }
#endif

        public async Task ImportCardholderNamesFromCvs(ImportNamesInput importNamesInput)
        {
            if (!string.IsNullOrEmpty(importNamesInput.CsvB64))
            {
                // decode
                var strBytes = System.Convert.FromBase64String(importNamesInput.CsvB64);
                // The CSV, log header, tenant and user are kept in fields because the background
                // pass reads them from there rather than from the request or AbpSession.
                _csvContent = Encoding.UTF8.GetString(strBytes);
                
                _importedCardholderLog =
                    "ID, Old name, New name" + Environment.NewLine;

                _tenantId = AbpSession.TenantId;
                // The user Id is narrowed to int here because the notification message and
                // operator event take it as an int.
                _userId = (int)GetCurrentUser().Id;
            }

            if (!string.IsNullOrEmpty(_csvContent))
            {
                // StartNew with an async delegate returns a Task<Task>, so this await only lasts
                // until the import reaches its first incomplete await. The rest of the import
                // keeps running after this method returns, and its result reaches the operator
                // through the completion notification.
                await Task.Factory.StartNew(ProcessImportNamesBackgound, System.Threading.CancellationToken.None);

                // create success operator event for Import Demographic Data
                var userRegionIds = await GetRegionIdsByOperatorAsync(AbpSession.UserId.Value);
                var internalRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(userRegionIds.ToList());
                await EventServiceClient.RaiseOperatorEventAsync(EventCode.ExportDepartmentData, _userId, L("PerformedCardholdeNameImport"), internalRegionId);
            }
        }
        private async Task ProcessImportNamesBackgound()
        {
            // The background pass opens and disposes its own DbContext rather than using the
            // request's repositories.
            using var db = quadavanServiceDbContext.CreateDbContext();
            try
            {
            using (var reader = new StringReader(_csvContent))
            {
                // The first line is always treated as a header and skipped, whatever it holds.
                bool isFirst = true;
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Split the line by comma
                    var values = line.Split(',');

                    if (!isFirst && values.Length >= 6)
                    {
                        var importedCardholder = new ImportedCardholder()
                        {
                            FirstName = values[0],
                            LastName = values[1],
                            RawCardData = values[2],
                            CardFormat = values[3],
                            SiteCode = values[4],
                            CardNumber = values[5],
                        };

                        // When both are present, raw card data is tried first and the format, site
                        // code and number route is only a fallback. A row with neither value is
                        // skipped.
                        if (!string.IsNullOrEmpty(importedCardholder.RawCardData) && 
                             !string.IsNullOrEmpty(importedCardholder.CardFormat))
                        {
                            if (await MatchRawCardData(db, importedCardholder) == false)
                            {
                                // no match by raw card data,  matching by card format, sitecode and card number
                                await MatchCardFormat(db, importedCardholder);   
                            }
                        }
                        else if (!string.IsNullOrEmpty(importedCardholder.RawCardData))
                        {
                            await MatchRawCardData(db,importedCardholder);
                        }
                        else if (!string.IsNullOrEmpty(importedCardholder.CardFormat))
                        {
                            await MatchCardFormat(db, importedCardholder);
                        }
                    }

                    isFirst = false;
                }
            }
            }
            catch (Exception ex)
            {
                // A failed row ends the import; the log so far still goes to the user below.
                Logger.Error("Cardholder name import failed", ex);
            }

            // The log is cached as a temporary file under the token made here. The notification
            // sends only that token, and the file is downloaded with it.
            FileDto file = new (_logFileName, "text/csv");
            _tempFileCacheManager.SetFile(file.FileToken, Encoding.UTF8.GetBytes(_importedCardholderLog));

            ReportNotificationMsg msg = new()
            {
                TenantId = _tenantId,
                UserId = _userId,
                FileName = _logFileName,
                FileType = "text/csv",
                FileToken = file.FileToken,
            };

            await NotificationServiceClient.NotifyReportCompleteAsync(msg);   
        }

        private async Task<bool> MatchCardFormat(quadavanDbContext db, ImportedCardholder importedCardholder)
        {
            // An unrecognised format label gives 0, so the row counts as not matched.
            int tech = GetCardFormatTech(importedCardholder.CardFormat);
            if (tech == 0)
            {
                return false;
            }

            var siteCode = importedCardholder.SiteCode;
            var cardNumber = importedCardholder.CardNumber;
            // Site code and card number must both parse as unsigned 64-bit values. Otherwise the
            // row is not matched.
            if (!string.IsNullOrEmpty(siteCode) &&
                !string.IsNullOrEmpty(cardNumber) &&
                ulong.TryParse(siteCode, out ulong siteNum) &&
                ulong.TryParse(cardNumber, out ulong cardNum))
            {
                CardInfo card = new CardInfo();
                card.Technology = tech;
                card.SiteCode = siteNum;
                card.CardNumber = cardNum;
                // The row's raw card data is overwritten with the value calculated from format,
                // site code and number, then matched like a raw-data row.
                importedCardholder.RawCardData = await CardFormatHelper.CalcRawCardData(card);
                return await MatchRawCardData(db, importedCardholder);
            }

            return false;
        }
        private async Task<bool> MatchRawCardData(quadavanDbContext db, ImportedCardholder importedCardholder)
        {
            // The lookup first looks for a cardholder with the same name and card. If one is
            // found, its name already matches, so no change is made and the card-only lookup is
            // not tried.
            var cardholders = db.CardHolders
                                .Include(x => x.Credentials)
                                .Where(x => x.FirstName == importedCardholder.FirstName && x.LastName == importedCardholder.LastName)
                                .Where(x => x.Credentials.Any(c => c.RawData == importedCardholder.RawCardData));

            if (await cardholders.AnyAsync())
            {
                return await UpdateCardHolderName(db, importedCardholder, cardholders);
            }
            else
            {
                // The fallback matches on card data alone, which is the case where the name in the
                // file differs from the stored one.
                cardholders = db.CardHolders
                                .Include(x => x.Credentials)
                               .Where(x => x.Credentials.Any(c => c.RawData == importedCardholder.RawCardData));

                if (await cardholders.AnyAsync())
                {
                    return await UpdateCardHolderName(db, importedCardholder, cardholders);
                }
            }

            return false;
        }

        private async Task<bool> UpdateCardHolderName(quadavanDbContext db, ImportedCardholder importedCardholder, IQueryable<CardHolder> cardholderQuery)
        {
            var firstName = importedCardholder.FirstName;
            var lastName = importedCardholder.LastName;
            // Only the first match is considered, with no ordering applied. A soft-deleted first
            // match is left as it is and other matches are not tried.
            var cardholder = await cardholderQuery.FirstOrDefaultAsync();
            if (cardholder != null && cardholder.IsDeleted == false)
            {
                if (firstName != cardholder.FirstName || lastName != cardholder.LastName)
                {
                    // Each log row reads id, old "first last", new "first last". For example,
                    // cardholder 42 renamed from Jo Smith to Joanne Smith logs "42,Jo Smith,
                    // Joanne Smith".
                    _importedCardholderLog += $"{cardholder.Id},{cardholder.FirstName} {cardholder.LastName}, {firstName} {lastName}{Environment.NewLine}";

                    cardholder.FirstName = firstName;
                    cardholder.LastName = lastName;
                    // The panel user name is rebuilt from the new names so it follows the rename.
                    cardholder.PanelUserName = TcUtility.BuildPanelUserName(cardholder.FirstName, cardholder.LastName);
                    // Changes are saved per row, so rows already processed stay updated if a later
                    // row throws.
                    db.SaveChanges();

                    /// notify center and controller
                    await CardHolderServiceClient.SendUserConfigRequestAsync(cardholder.Id);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Labels must match the CSV text exactly, case included. Each one is mapped to the enum
        /// through nameof, so renaming an enum member keeps this compiling.
        /// </summary>
        private int GetCardFormatTech(string cardFormat)
        {
            string techStr = "";
            switch (cardFormat)
            {
                case "Tecom 27 bit":
                    techStr = nameof(CardTechnology.Tecom27);
                    break;
                case "Wiegand 26 bit":
                    techStr = nameof(CardTechnology.Wiegand26);
                    break;
                case "Hugh 34 bit":
                    techStr = nameof(CardTechnology.Hughes34);
                    break;
                case "HID Corporate 35 bit":
                    techStr = nameof(CardTechnology.HIDCorporate1K35);
                    break;
                case "HID 37 bit":
                    techStr = nameof(CardTechnology.HID37);
                    break;
                case "K 32 bit":
                    techStr = nameof(CardTechnology.K32);
                    break;
                case "C 36 bit":
                    techStr = nameof(CardTechnology.C36);
                    break;
                case "Indala ASC 26 bit":
                    techStr = nameof(CardTechnology.IndalaAsc26);
                    break;
                case "Indala ASC 27 bit":
                    techStr = nameof(CardTechnology.IndalaAsc27);
                    break;
                case "Wiegand 32 bit":
                    techStr = nameof(CardTechnology.Wiegand32);
                    break;
                case "Wiegand 27 bit":
                    techStr = nameof(CardTechnology.Wiegand27);
                    break;
                case "HID Corporate 48 bit":
                    techStr = nameof(CardTechnology.HIDCorporate1K48);
                    break;
                case "HIDISCS 38 bit":
                    techStr = nameof(CardTechnology.HIDISCS38);
                    break;
                case "Verex 36 bit":
                    techStr = nameof(CardTechnology.Verex36);
                    break;
                case "Verex 40 bit":
                    techStr = nameof(CardTechnology.Verex40);
                    break;
            }

            if (!string.IsNullOrEmpty(techStr))
            {
                // The name always comes from nameof, so this parse cannot fail.
                return (int)Enum.Parse(typeof(CardTechnology), techStr);   
            }
            
            return 0;
        }

        /// <summary>
        /// The card design is stored per department as Base64 JSON. Both faces are filled from the
        /// cardholder. Without a design the error names the department.
        /// </summary>
        public async Task<PhotoIdDesignDto> GetPrintCardPreview(EntityDto input)
        {
            var cardHolder = await _cardHolderRepository.GetAsync(input.Id);

            var blobStr = await LoadBlobData(_blobDataRepository, cardHolder.DepartmentId.GetValueOrDefault(), BlobType.CardDesign);
            if (!blobStr.IsNullOrEmpty())
            {
                var jsonData = DecodeFrom64(blobStr);
                var cardDesignInfo = JsonSerializer.Deserialize<PhotoIdDesignDto>(jsonData);

                await FillPreviewData(cardDesignInfo.FrontCard, cardHolder);
                await FillPreviewData(cardDesignInfo.BackCard, cardHolder);
                return cardDesignInfo;
            }

            var dbDepartment = await _departmentRepository.GetAsync(cardHolder.DepartmentId.GetValueOrDefault());

            throw new UserFriendlyException(0, L("CardDesignNotFoundMessage", dbDepartment.Name));
        }
        private async Task FillPreviewData(CardDesign cardDesign, CardHolder cardHolder)
        {
            // These are the custom fields mapped to the cardholder's department. Property elements
            // for fields not in this list preview as empty.
            var assignedCustomFields = await _customMapRepository.GetAll()
                                                            .Where(map => map.MapType == MappingType.CardHolderDepartment &&
                                                                          map.PrimaryId == cardHolder.DepartmentId)
                                                            .Select(map => map.ItemId)
                                                            .ToListAsync();

            foreach (var cardElement in cardDesign.CardElements)
            {
                switch (cardElement.ElementType)
                {
                    case ElementType.Title:
                        cardElement.PreviewValue = cardElement.Text;
                        break;
                    case ElementType.FirstName:
                        cardElement.PreviewValue = cardHolder.FirstName;
                        break;
                    case ElementType.LastName:
                        cardElement.PreviewValue = cardHolder.LastName;
                        break;
                    case ElementType.Department:
                        // The department is looked up again for every Department element in the
                        // design.
                        var dept = await _departmentRepository.GetAsync(cardHolder.DepartmentId.GetValueOrDefault());
                        cardElement.PreviewValue = dept.Name;
                        break;
                    case ElementType.Email:
                        cardElement.PreviewValue = cardHolder.Email;
                        break;
                    case ElementType.EmployeeId:
                        cardElement.PreviewValue = cardHolder.EmployeeId;
                        break;
                    case ElementType.PhotoImage:
                        cardElement.PreviewValue = await LoadBlobData(_blobDataRepository, cardHolder.Id, BlobType.CardHolderPhoto);
                        break;
                    case ElementType.Property1:
                        if (assignedCustomFields.Contains(cardElement.CustomFieldId))
                        {
                            var customFieldData = await GetPropertyFieldData(cardHolder.Id, cardElement.CustomFieldId);
                            cardElement.PreviewValue = customFieldData.Property1;
                        }
                        else
                        {
                            cardElement.PreviewValue = string.Empty;
                        }
                        break;
                    case ElementType.Property2:
                        if (assignedCustomFields.Contains(cardElement.CustomFieldId))
                        {
                            var customFieldData = await GetPropertyFieldData(cardHolder.Id, cardElement.CustomFieldId);
                            cardElement.PreviewValue = customFieldData.Property2;
                        }
                        else
                        {
                            cardElement.PreviewValue = string.Empty;
                        }
                        break;
                    default:
                        // Element types not listed keep whatever PreviewValue they already had.
                        continue;
                }
            }
        }
        /// <summary>
        /// All custom data rows that have a cardholder are loaded once, then filtered per item in
        /// memory. This avoids one query per cardholder.
        /// </summary>
        private async Task EnrichWithCustomFieldsInfoAsync(List<CardHolderForViewDto> items)
        {
            var senseiTraceCustomFieldDefinitions = await _customFieldAppService.GetAllSenseiStoreCustomFieldDefinitions(new Entities.Dtos.quadavanEntityBaseDto()
            {
                IncludeSenseiSafe = true,
                IncludeSenseiTrace = true
            });
            var safeFields = await _customFieldAppService.GetListByMapType(MappingType.CustomToCardHolder, MappingType.CustomToCardHolder, MappingType.CustomToCredential, MappingType.CustomToCredential);

            var safeCardData = _customMapRepository.GetAll().Where(x => x.MapType == MappingType.Cardholder).ToList();
            var senstraceCardData = _customMapRepository.GetAll().Where(x => x.MapType == MappingType.SenseiTraceDataToCardHolder).ToList();

            foreach (var item in items)
            {
                var cardHolder = item;

                if (senseiTraceCustomFieldDefinitions is not null)
                {
                    var senstoreData = senstraceCardData.Where(x => x.PrimaryId == cardHolder.Id).ToList();

                    foreach (var f in senseiTraceCustomFieldDefinitions)
                    {
                        var customData = senstoreData.FirstOrDefault(x => x.ItemId == f.CustomFieldId);

                        // Only definitions mapped as SenseiTraceDataToCardHolder are added, and
                        // they are added even when the cardholder has no data for them (values
                        // null).
                        if (f.CustomFieldDefinition.MapType == MappingType.SenseiTraceDataToCardHolder)
                        {
                            cardHolder.CustomFieldsList.Add(new CardHolderEditCustomFieldDto
                            {
                                CustomFieldId = f.CustomFieldId,
                                Label = f.LabelName,
                                CustomValue = customData?.Text ?? null,
                                Property1 = customData?.Number ?? null,
                                Property2 = customData?.Text ?? null
                            });
                        }
                    }
                }

                // add Safe field data
                foreach (var f in safeFields)
                {
                    // Label fields never read data rows. Their value comes only from the custom
                    // map.
                    var data = f.CustomType != CustomDataType.Label ? safeCardData.Where(x => x.PrimaryId == cardHolder.Id).ToList().Find(c => c.ItemId == f.Id) : null;
                    // If custom map has label info, get custom value from there, otherwise get the value from custom data table.
                    var customMapped = f.CustomMapped;
                    // Text on the custom map takes precedence over the cardholder's own stored
                    // value.
                    var customValue = customMapped?.Text ?? FormatCustomFieldValue(f.CustomType, data?.Text, data?.Number, data?.DateTime1, data?.DateTime2);

                    cardHolder.CustomFieldsList.Add(new CardHolderEditCustomFieldDto
                    {
                        CustomFieldId = f.Id,
                        Label = customMapped?.Label ?? f.Name,
                        CustomValue = customValue,
                        Property1 = data?.Number ?? null,
                        Property2 = data?.Text ?? null
                    });
                }
                item.CustomFieldsInfo = string.Join(";", cardHolder.CustomFieldsList.Select(x => x.CustomValue).Where(v => !string.IsNullOrEmpty(v)));
            }
        }


        private static string FormatCustomFieldValue(CustomDataType customType, string text, int? number, DateTime? dateTime1, DateTime? dateTime2)
        {
            // A fixed culture is used so output does not depend on the server's culture.
            var cultInfo = new System.Globalization.CultureInfo("en-AU");
            // Dates are day first, zero-padded, with slash separators. A range needs both dates,
            // joined by " - ", or it is null. Numeric values come from Property1. Unlisted types
            // give null.
            return customType switch
            {
                CustomDataType.Text => text,
                CustomDataType.Numeric => number == null ? null : $"{number}",
                CustomDataType.Date => dateTime1 == null ? null : $"{dateTime1.Value.ToString("dd/MM/yyyy", cultInfo)}",
                CustomDataType.DateRange => dateTime1 == null || dateTime2 == null ? null : $"{dateTime1.Value.ToString("dd/MM/yyyy", cultInfo)}" + " - " + $"{dateTime2.Value.ToString("dd/MM/yyyy", cultInfo)}",
                CustomDataType.SingleChoice => text,
                _ => null
            };
        }

        /// <summary>
        /// The repository is chosen by the field's data type. An unknown type gives an empty
        /// result, while a known type with no row for this cardholder gives null.
        /// </summary>
        private async Task<CustomFieldData> GetPropertyFieldData(int cardHolderId, int customFieldId)
        {
            switch ((await _customFieldRepository.FirstOrDefaultAsync(customFieldId))?.CustomType)
            {
                case CustomDataType.SingleChoice:
                    return await (from a in _customMapRepository.GetAll()
                                  where a.MapType == MappingType.Cardholder && a.PrimaryId == cardHolderId && a.ItemId == customFieldId
                                  select new CustomFieldData()
                                  {
                                      Property1 = a.Text,
                                      Property2 = a.Number.ToString(),
                                  }).FirstOrDefaultAsync();
                case CustomDataType.Text:
                    return await (from a in _customMapRepository.GetAll()
                                  where a.MapType == MappingType.Cardholder && a.PrimaryId == cardHolderId && a.ItemId == customFieldId
                                  select new CustomFieldData()
                                  {
                                      Property1 = a.Text,
                                      Property2 = a.Number.ToString(),
                                  }).FirstOrDefaultAsync();
                case CustomDataType.Numeric:
                    return await (from a in _customMapRepository.GetAll()
                                  where a.MapType == MappingType.Cardholder && a.PrimaryId == cardHolderId && a.ItemId == customFieldId
                                  select new CustomFieldData()
                                  {
                                      Property1 = a.Text,
                                      Property2 = a.Number.ToString(),
                                  }).FirstOrDefaultAsync();
                case CustomDataType.Date:
                    return await (from a in _customMapRepository.GetAll()
                                  where a.MapType == MappingType.Cardholder && a.PrimaryId == cardHolderId && a.ItemId == customFieldId
                                  select new CustomFieldData()
                                  {
                                      Property1 = a.Text,
                                      Property2 = a.Number.ToString(),
                                  }).FirstOrDefaultAsync();
                case CustomDataType.DateRange:
                    return await (from a in _customMapRepository.GetAll()
                                  where a.MapType == MappingType.Cardholder && a.PrimaryId == cardHolderId && a.ItemId == customFieldId
                                  select new CustomFieldData()
                                  {
                                      Property1 = a.Text,
                                      Property2 = a.Number.ToString(),
                                  }).FirstOrDefaultAsync();
                default:
                    return new CustomFieldData();
            }
        }
        public async Task<GetCredentialPinCodeOutput> GetCredentialPinCode(GetCredentialPinCodeInput input)
        {
            // Get encrypted PIN for this cardholder + controller combination
            var pinData = await _credAppService.GetControllerPinCode(new ControllerPinCodeInput
            {
                Id = input.Id,
                ControllerId = input.ControllerId
            });

            // A missing PIN mapping for this credential and controller is reported as not found. A
            // mapping whose stored PIN is empty returns an empty PIN instead.
            if (pinData == null)
            {
                throw new UserFriendlyException((int)ErrorCode.RecordNotExists, L("RecordNotExists"));
            }

            // Get credential info for cardholder details
            var credential = await _credAppService.GetCredentialForView(input.Id);

            // Get cardholder name
            string cardholderName = string.Empty;
            if (credential.CardHolderId.HasValue)
            {
                var cardHolderDto = await GetCardHolderForEdit(new EntityDto { Id = credential.CardHolderId.Value });
                // The name reads "Last, First", or just the last name when the first name is
                // blank.
                cardholderName = string.IsNullOrWhiteSpace(cardHolderDto.CardHolderDto.FirstName)
                    ? cardHolderDto.CardHolderDto.LastName
                    : $"{cardHolderDto.CardHolderDto.LastName}, {cardHolderDto.CardHolderDto.FirstName}";
            }

            // Decrypt PIN
            string decryptedPin = string.Empty;
            if (!string.IsNullOrEmpty(pinData.PinCode))
            {
                var encryptedPinBytes = ByteArrayUtils.ConvertHexStringToByteArray(pinData.PinCode);
                decryptedPin = CryptoPrivate.DecryptCredential(encryptedPinBytes);
            }

            // Every successful view raises a ViewedPinCode event before the PIN is returned. The
            // event text names the credential, controller and cardholder but never the PIN.
            await EventServiceClient.RaiseOperatorDbEventAsync(new EventCosInfo
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, 0, (int)AbpSession.UserId.Value),
                OperatorId = AbpSession.UserId,
                EventCode = EventCode.ViewedPinCode,
                ControllerId = input.ControllerId,
                CardHolderId = credential.CardHolderId,
                EventInfoData = new quadavan.ServiceCore.Shared.EventInfoData
                {
                    OtherInfo = $"Viewed PIN code for credential '{credential.Name}' on controller '{pinData.ControllerName}'" +
                                (string.IsNullOrEmpty(cardholderName) ? "" : $", Cardholder: {cardholderName}")
                }
            }
            );

            return new GetCredentialPinCodeOutput
            {
                CredentialId = input.Id,
                ControllerId = input.ControllerId,
                ControllerName = pinData.ControllerName,
                CardHolderId = credential.CardHolderId,
                CardHolderName = cardholderName,
                PinCode = decryptedPin
            };
        }

#if false // repeat of SetControllerPinCode in WmsCardHoldersAppService.SetControllerPinCode.cs (the copy built, which reads the fields SetControllerPinCodeInput has)
        public async Task SetControllerPinCode(SetControllerPinCodeInput input)
        {
            var credentialId = input.Id;
            var controllerId = input.ControllerId;
            var userId = (int)AbpSession.UserId.Value;

            // The masked value "******" is refused like an empty PIN, so it is never encrypted and
            // stored as a real PIN.
            if (string.IsNullOrEmpty(input.PinCode) || input.PinCode == "******")
            {
                throw new UserFriendlyException((int)OperationResult.InvalidParameter, L("PinCodeIsRequired"));
            }

            // Save encrypted PIN to CustomMap for this cardholder+controller combination
            {
                // Only the hex string of the encrypted PIN is passed on for storage.
                var encryptedPin = ByteArrayUtils.ConvertByteArrayToHexString(CryptoPrivate.EncryptCredential(input.PinCode)); // save encrypted to database

                await StoreControllerPinInCustomMap(userId, credentialId, controllerId, encryptedPin);
            }
        }
#endif

        /// <summary>
        /// PINs are kept per operator. The same credential and controller can hold a separate PIN
        /// for each operator.
        /// </summary>
        private async Task StoreControllerPinInCustomMap(int userId, int credentialId, int controllerId, string encryptedPin)
        {
            // MapType: MarryPin1Pin2ToCardHolder = 105, PrimaryId = userId, ItemId = credentialId, Number = controllerId, Text = encryptedPin
            var mapping = await _customMapRepository.FirstOrDefaultAsync(x =>
                x.MapType == MappingType.MarryPin1Pin2ToCardHolder &&
                x.ItemId == credentialId &&
                x.PrimaryId == userId &&
                x.Number == controllerId);

            if (mapping != null)
            {
                // The existing row is updated rather than a second one inserted, so each operator,
                // credential and controller keeps a single PIN row.
                mapping.Text = encryptedPin;
            }
            else
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    MapType = MappingType.MarryPin1Pin2ToCardHolder,
                    ItemId = credentialId,
                    PrimaryId = userId,
                    Number = controllerId,
                    Text = encryptedPin
                });
            }
        }

        /// <summary>
        /// A credential with several user numbers on the same controller appears once.
        /// </summary>
        private async Task<List<int>> GetCredentialsForController(int controllerId)
        {
            // Get distinct credential IDs assigned to this controller
            return await _userNumberRepository.GetAll()
                .Where(un => un.ControllerId == controllerId && un.CredentialId != null)
                .Select(un => un.CredentialId.Value)
                .Distinct()
                .ToListAsync();
        }

        /// <summary>
        /// This clears the current operator's PINs for this credential on every controller. Other
        /// operators' PINs are untouched.
        /// </summary>
        public async Task InitialisePinList(int credentialId)
        {
            var userId = (int)AbpSession.UserId.Value;

            // Delete all pin mappings for this credential for this operator
            await _customMapRepository.DeleteAsync(x =>
                x.MapType == MappingType.MarryPin1Pin2ToCardHolder &&
                x.ItemId == credentialId &&
                x.PrimaryId == userId);
        }
        public async Task<int> GetControllerAccessCount(int cardholderId)
        {
            // This counts user-number rows, not distinct controllers.
            // User numbers belong to the cardholder through its credentials.
            var credentialIds = _credentialRepository.GetAll().Where(c => c.CardHolderId == cardholderId).Select(c => (int?)c.Id);
            return await _userNumberRepository.CountAsync(x => credentialIds.Contains(x.CredentialId));
        }

        [HttpPost]
        public async Task UpdateCardholderListItem(ListCardholderEditDto input)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder == null)
            {
                var userName = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", userName, input.Id));
            }

            var department = await _departmentRepository.FirstOrDefaultAsync(input.DepartmentId);
            if (department == null)
            {
                var userName = L("Department");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", userName, input.DepartmentId));
            }

            // Only the list-editable fields come from input. Person type and UAG link are copied
            // from the stored cardholder so this edit keeps them.
            var cmd = new CreateOrEditCardHolderDto();
            cmd.CardHolderDto = new CardHolderEdit()
            {
                Id = input.Id,
                FirstName = input.FirstName,
                LastName = input.LastName,
                Email = input.Email,
                DepartmentId = input.DepartmentId,
                EmployeeId = input.EmployeeId,

                // Update only.  Add is different
                PersonType = cardholder.PersonType,
                UAGLinked = cardholder.UAGLinked,
                UAGId = cardholder.UAGId,
            };
            
            // The link is set only when the department has a UAG. Syncing against a department
            // without one leaves the cardholder's current link in place.
            if (input.SyncDepartmentUag == true)
            {
                if (department.UAGId.GetValueOrDefault() > 0)
                {
                    cmd.CardHolderDto.UAGLinked = true;
                    cmd.CardHolderDto.UAGId = department.UAGId;
                }
            }
            
            await CreateOrEdit(cmd);
        }
    }
}
