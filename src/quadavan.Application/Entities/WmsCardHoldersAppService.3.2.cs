using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using quadavan.Storage;
using quadavan.Auditing;
using System.Text;
using System.Text.Json;
using Abp.Extensions;
using Abp.Runtime.Session;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services;
using Abp.Localization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.Dto;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        /// <summary>
        /// Only region lists are built; for any other device type the base GetAssigned receives an
        /// empty in-memory query.
        /// </summary>
        protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            IQueryable<DeviceDto> query = Enumerable.Empty<DeviceDto>().AsQueryable();
            if (input.DeviceType == DeviceType.Regions)
            {
                query = await GetAllRegionsAssignedQuery(input);
            }
            return await GetAssigned<DeviceDto>(input, query);
        }

        /// <summary>
        /// Mirrors GetAssignedList: regions get the query of non-deleted regions not yet assigned,
        /// and other device types get an empty query.
        /// </summary>
        protected override async Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
        {
            IQueryable<DeviceDto> query = Enumerable.Empty<DeviceDto>().AsQueryable();
            if (input.DeviceType == DeviceType.Regions)
            {
                query = await GetAllRegionsUnassignedQuery(input);
            }
            return await GetUnassigned<DeviceDto>(input, query);
        }

        /// <summary>
        /// Returns 0 for every device type except regions.
        /// </summary>
        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            int count = 0;
            if (input.DeviceType == DeviceType.Regions)
            {
                count = await SelectAllAssignedRegions(input);
            }
            return count;
        }

        /// <summary>
        /// Returns false without doing anything for device types other than regions; for regions
        /// the work is queued for when the unit of work completes, see AssignSelectedRegions.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int cardholderId, DeviceType deviceType)
        {
            bool result = false;
            if (deviceType == DeviceType.Regions)
            {
                result = await AssignSelectedRegions(cardholderId);
            }
            return result;
        }

        /// <summary>
        /// Returns false without doing anything for device types other than regions; for regions
        /// see UnassignSelectedRegions.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int cardholderId, DeviceType deviceType)
        {
            bool result = false;
            if (deviceType == DeviceType.Regions)
            {
                result = await UnassignSelectedRegions(cardholderId);
            }
            return result;
        }

        /// <summary>
        /// Finds which credential owns a user number on a controller by its Uid;
        /// FirstOrDefaultAsync on an int projection yields 0 when no row matches, so callers see 0
        /// as not found.
        /// </summary>
        public async Task<int> FindControllerUser(FindControllerUserInput input)
        {
            return await _userNumberRepository.GetAll().Where(x => x.ControllerId == input.ControllerId && x.Uid == input.Uid).Select(x => x.CredentialId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Renames cardholders from a base64-encoded CSV. The decoded text, log header, tenant and
        /// operator are kept in instance fields because the background import reads them after this
        /// method has moved on. If CsvB64 is empty, no new state is set, and the import runs on
        /// whatever _csvContent already holds, if anything.
        /// </summary>
        public async Task ImportCardholderNamesFromCvs(ImportNamesInput importNamesInput)
        {
            if (!string.IsNullOrEmpty(importNamesInput.CsvB64))
            {
                byte[] data = Convert.FromBase64String(importNamesInput.CsvB64);
                _csvContent = Encoding.UTF8.GetString(data);
                // The log starts with its header row; UpdateCardHolderName appends one row per
                // renamed cardholder.
                _importedCardholderLog = "ID, Old name, New name" + Environment.NewLine;
                _tenantId = AbpSession.TenantId;
                _userId = (int)GetCurrentUser().Id;
            }
            if (!string.IsNullOrEmpty(_csvContent))
            {
                // StartNew with an async method returns a task of a task, so awaiting it waits
                // only for the import to hand back its inner task, not for the import to finish;
                // the operator event below can be raised while rows are still being processed.
                await Task.Factory.StartNew(ProcessImportNamesBackgound, CancellationToken.None);

                // The event is tagged with the internal generated region chosen from the current
                // operator's region ids.
                List<int> regionIds = await GetRegionIdsByOperatorAsync(AbpSession.UserId.Value);
                int regionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
                // L may return null, hence the empty-string fallback for the event text.
                await EventServiceClient.RaiseOperatorEventAsync(EventCode.ModifiedCardholder, _userId, L("PerformedCardholdeNameImport") ?? "", regionId);
            }
        }

        /// <summary>
        /// Runs outside the request, so it opens its own database context; it reads the CSV, log,
        /// tenant and operator from the fields set by ImportCardholderNamesFromCvs.
        /// </summary>
        private async Task ProcessImportNamesBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // Skip first/header line.
                try
                {
                    using (StringReader reader = new StringReader(_csvContent))
                    {
                        bool firstLine = true;
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The columns are first name, last name, raw card data, card format, site
                            // code and card number. The split ignores quoting, and a line with fewer
                            // than six fields is skipped.
                            string[] items = line.Split(',');
                            // Example: the row "Ann,Lee,,Wiegand 26 bit,12,3456" has no raw data,
                            // so only MatchCardFormat runs. A row with both raw data and a format
                            // tries the raw data first and uses the format only when that renames
                            // no one. A row with neither is ignored.
                            if (!firstLine && items.Length >= 6)
                            {
                                ImportedCardholder importedCardholder = new ImportedCardholder() { 
                                    FirstName = items[0], LastName = items[1], RawCardData = items[2],
                                    CardFormat = items[3], SiteCode = items[4], CardNumber = items[5]
                                };
                                if (!string.IsNullOrEmpty(importedCardholder.RawCardData) && !string.IsNullOrEmpty(importedCardholder.CardFormat))
                                {
                                    // MatchRawCardData returns false both when no cardholder is
                                    // found and when the found name is already the same, so the
                                    // format fallback also runs in that second case.
                                    if (!await MatchRawCardData(db, importedCardholder))
                                    {
                                        await MatchCardFormat(db, importedCardholder);
                                    }
                                }
                                else if (!string.IsNullOrEmpty(importedCardholder.RawCardData))
                                {
                                    await MatchRawCardData(db, importedCardholder);
                                }
                                else if (!string.IsNullOrEmpty(importedCardholder.CardFormat))
                                {
                                    await MatchCardFormat(db, importedCardholder);
                                }
                            }
                            // Cleared after the check so that only the very first line, the
                            // header, is skipped, even when it has six fields.
                            firstLine = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed row ends the import; the log so far still goes to the user below.
                    Logger.Error("Cardholder name import failed", ex);
                }
                // The file bytes are placed in the temp file cache under the DTO's token, and the
                // notification carries that token, name and type so the cached log can be fetched;
                // this also happens when nothing was renamed, giving a log with only the header.
                FileDto file = new FileDto(_logFileName, "text/csv");
                _tempFileCacheManager.SetFile(file.FileToken, Encoding.UTF8.GetBytes(_importedCardholderLog));
                await NotificationServiceClient.NotifyReportCompleteAsync(
                       new ReportNotificationMsg
                       {
                           TenantId = _tenantId,
                           UserId = _userId,
                           FileName = _logFileName,
                           FileType = "text/csv",
                           FileToken = file.FileToken
                       });
            }
        }

        /// <summary>
        /// Builds raw card data from the format, site code and card number, then matches it like a
        /// raw-data row. Returns false when the format is not in GetCardFormatTech's table, when
        /// either number is missing or is not a valid unsigned integer (for example "-5" or "12a"),
        /// or when no cardholder is renamed.
        /// </summary>
        private async Task<bool> MatchCardFormat(EntityFrameworkCore.quadavanDbContext db, ImportedCardholder importedCardholder)
        {
            int technology = GetCardFormatTech(importedCardholder.CardFormat);
            if (technology == 0)
            {
                return false;
            }
            string? siteCodeStr = importedCardholder.SiteCode;
            string? cardNumberStr = importedCardholder.CardNumber;
            if (!string.IsNullOrEmpty(siteCodeStr) && !string.IsNullOrEmpty(cardNumberStr))
            {
                if (ulong.TryParse(siteCodeStr, out ulong siteCode) && ulong.TryParse(cardNumberStr, out ulong cardNumber)) {
                    CardInfo cardInfo = new CardInfo();
                    cardInfo.Technology = technology;
                    cardInfo.SiteCode = siteCode;
                    cardInfo.CardNumber = cardNumber;
                    // Overwrites the row's raw data with the computed value, so MatchRawCardData
                    // treats it as if it had come from the CSV.
                    importedCardholder.RawCardData = await CardFormatHelper.CalcRawCardData(cardInfo);
                    return await MatchRawCardData(db, importedCardholder);
                }
            }
            return false;
        }

        /// <summary>
        /// Tries two lookups in order and stops at the first one that renames someone: stored
        /// credentials by encrypted data, then user numbers (PIN codes) by the plain bytes.
        /// </summary>
        private async Task<bool> MatchRawCardData(EntityFrameworkCore.quadavanDbContext db, ImportedCardholder importedCardholder)
        {
            if (!string.IsNullOrEmpty(importedCardholder.RawCardData))
            {
                // Raw data in the CSV is a hex string. The credential comparison below uses the
                // hex form of the encrypted bytes, so the row is encrypted the same way before
                // comparing.
                byte[] rawCardData = ByteArrayUtils.ConvertHexStringToByteArray(importedCardholder.RawCardData);
                byte[] encryptedCard = CryptoPrivate.EncryptCredential(rawCardData);
                string encryptedBase64Card = ByteArrayUtils.ConvertByteArrayToHexString(encryptedCard);

                // Match on credentials.
                var cardholderQuery = db.Credentials.Where(x => x.EncryptedData == encryptedBase64Card && x.Status != Status.Deleted).Select(x => x.Holder);
                // Only the first holder from non-deleted credentials is tried; if several
                // credentials share the data, the others are not looked at.
                if (await UpdateCardHolderName(db, importedCardholder, cardholderQuery))
                {
                    return true;
                }

                // Match on PIN codes.
                var userNumCardHolderQuery = from userNumber in db.UserNumbers
                                    where userNumber.Number == rawCardData
                                    join credential in db.Credentials on userNumber.CredentialId equals credential.Id
                                    join cardholder in db.CardHolders on credential.HolderId equals cardholder.Id
                                    select userNumber.Credential.Holder;
                // PIN numbers are compared on the unencrypted bytes, unlike the credentials above.
                if (await UpdateCardHolderName(db, importedCardholder, userNumCardHolderQuery))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Renames the first cardholder of the query when that cardholder exists, is not deleted,
        /// and differs in first or last name, and returns true only in that case. The log row has
        /// the form "id,old first old last, new first new last", for example "42,Ann Lee, Anna
        /// Lee".
        /// </summary>
        private async Task<bool> UpdateCardHolderName(EntityFrameworkCore.quadavanDbContext db, ImportedCardholder importedCardholder, IQueryable<CardHolder> cardholderQuery)
        {
            string firstName = importedCardholder.FirstName;
            string lastName = importedCardholder.LastName;
            CardHolder cardHolder = await cardholderQuery.FirstOrDefaultAsync();
            if (cardHolder != null && !cardHolder.IsDeleted)
            {
                if (firstName != cardHolder.FirstName || lastName != cardHolder.LastName)
                {
                    _importedCardholderLog += $"{cardHolder.Id},{cardHolder.FirstName} {cardHolder.LastName}, {firstName} {lastName}{Environment.NewLine}";

                    cardHolder.FirstName = firstName;
                    cardHolder.LastName = lastName;

                    // The panel user name is rebuilt from the new names so that it stays in step
                    // with them.
                    cardHolder.PanelUserName = TcUtility.BuildPanelUserName(cardHolder.FirstName, cardHolder.LastName);

                    // Saved at once, synchronously, on the import's own context, before the
                    // cardholder service is asked to send out this cardholder's user config.
                    db.SaveChanges();

                    await CardHolderServiceClient.SendUserConfigRequestAsync(cardHolder.Id);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the card format text used in the CSV to a CardTechnology value through its enum
        /// member name. Matching is exact and case-sensitive, so "wiegand 26 bit" returns 0, which
        /// callers treat as an unknown format.
        /// </summary>
        private int GetCardFormatTech(string cardFormat)
        {
            string technologyStr = "";
            switch (cardFormat)
            {
                case "Tecom 27 bit":
                    technologyStr = "Tecom27";
                    break;
                case "Wiegand 26 bit":
                    technologyStr = "Wiegand26";
                    break;
                case "Hugh 34 bit":
                    technologyStr = "Hughes34";
                    break;
                case "HID Corporate 35 bit":
                    technologyStr = "HIDCorporate1K35";
                    break;
                case "HID 37 bit":
                    technologyStr = "HID37";
                    break;
                case "K 32 bit":
                    technologyStr = "K32";
                    break;
                case "C 36 bit":
                    technologyStr = "C36";
                    break;
                case "Indala ASC 26 bit":
                    technologyStr = "IndalaAsc26";
                    break;
                case "Indala ASC 27 bit":
                    technologyStr = "IndalaAsc27";
                    break;
                case "Wiegand 32 bit":
                    technologyStr = "Wiegand32";
                    break;
                case "Wiegand 27 bit":
                    technologyStr = "Wiegand27";
                    break;
                case "HID Corporate 48 bit":
                    technologyStr = "HIDCorporate1K48";
                    break;
                case "HIDISCS 38 bit":
                    technologyStr = "HIDISCS38";
                    break;
                case "Verex 36 bit":
                    technologyStr = "Verex36";
                    break;
                case "Verex 40 bit":
                    technologyStr = "Verex40";
                    break;
            }
            if (!string.IsNullOrEmpty(technologyStr))
            {
                // Enum.Parse throws if a mapped name is not a CardTechnology member; during the
                // import, that exception ends the run through its catch.
                return (int)Enum.Parse(typeof(CardTechnology), technologyStr);
            }
            return 0;
        }

        /// <summary>
        /// Builds a preview of the cardholder's photo ID card from the design stored as a base64
        /// JSON blob for the cardholder's department. The front and back designs both get preview
        /// values. When the department has no design, a user-facing error naming the department is
        /// thrown.
        /// </summary>
        public async Task<PhotoIdDesignDto> GetPrintCardPreview(EntityDto input)
        {
            var cardHolder = await _cardHolderRepository.GetAsync(input.Id);
            string blobData = await LoadBlobData(_blobDataRepository, cardHolder.DepartmentId, BlobType.PhotoIdData);
            if (!blobData.IsNullOrEmpty())
            {
                string decodedJson = DecodeFrom64(blobData);
                var output = JsonSerializer.Deserialize<PhotoIdDesignDto>(decodedJson);
                // Preview values are written into the deserialized design objects in place, so the
                // same design is returned with its previews set.
                await FillPreviewData(output.FrontCard, cardHolder);
                await FillPreviewData(output.BackCard, cardHolder);
                return output;
                
            }
            else
            {
                var department = await _departmentRepository.GetAsync(cardHolder.DepartmentId);
                throw new UserFriendlyException(L("CardDesignNotFoundMessage", department.Name));
            }
        }

        /// <summary>
        /// Sets PreviewValue on each element from the cardholder; element types not listed here
        /// keep their current preview. Custom fields are shown only when the field is mapped to the
        /// cardholder's department, and otherwise get an empty string.
        /// </summary>
        private async Task FillPreviewData(CardDesign cardDesign, CardHolder cardHolder)
        {
            // Loaded once per design side; holds the ids of the custom fields mapped to this
            // department.
            var assignedCustomFields = await _customMapRepository.GetAll().Where(map => map.MapType == MappingType.DepartmentCustomField && map.PrimaryId == cardHolder.DepartmentId).Select(map => map.ItemId).ToListAsync();
            foreach (CardElement item in cardDesign.CardElements)
            {
                switch (item.ElementType)
                {
                    case ElementType.TextElement:
                        item.PreviewValue = item.Text;
                        break;
                    case ElementType.FirstName:
                        item.PreviewValue = cardHolder.FirstName;
                        break;
                    case ElementType.LastName:
                        item.PreviewValue = cardHolder.LastName;
                        break;
                    case ElementType.Department:
                        // The department is read again for each Department element.
                        var department = await _departmentRepository.GetAsync(cardHolder.DepartmentId);
                        item.PreviewValue = department.Name;
                        break;
                    case ElementType.Email:
                        item.PreviewValue = cardHolder.Email;
                        break;
                    case ElementType.EmployeeId:
                        item.PreviewValue = cardHolder.EmployeeId;
                        break;
                    case ElementType.Picture:
                        item.PreviewValue = await LoadBlobData(_blobDataRepository, cardHolder.Id, BlobType.CardHolderImage);
                        break;
                    case ElementType.CustomTextField:
                        if (assignedCustomFields.Contains(item.CustomFieldId))
                        {
                            CustomFieldData fieldData = await GetPropertyFieldData(cardHolder.Id, item.CustomFieldId);
                            // Text fields show Property1 and number fields show Property2; a
                            // missing data row gives null, not an empty string.
                            item.PreviewValue = fieldData?.Property1;
                        }
                        else
                        {
                            item.PreviewValue = string.Empty;
                        }
                        break;
                    case ElementType.CustomNumberField:
                        if (assignedCustomFields.Contains(item.CustomFieldId))
                        {
                            CustomFieldData fieldData = await GetPropertyFieldData(cardHolder.Id, item.CustomFieldId);
                            item.PreviewValue = fieldData?.Property2;
                        }
                        else
                        {
                            item.PreviewValue = string.Empty;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the cardholder's stored value for a custom field only when the field's
        /// PropertyName is the empty string. Fields with a property name, or a null one, give null,
        /// so their preview is null.
        /// </summary>
        private async Task<CustomFieldData?> GetPropertyFieldData(int cardHolderId, int customFieldId)
        {
            var customField = await _customMapRepository.GetCustomField(customFieldId);
            if (customField.PropertyName == string.Empty)
            {
                return await _customFieldDataRepository.FirstOrDefaultAsync(x => x.CustomFieldId == customFieldId && x.CardHolderId == cardHolderId);
            }
            return null;
        }

        /// <summary>
        /// Returns the decrypted PIN of a credential on one controller and records that an operator
        /// viewed it. Throws a user-facing error with code 5 when no PIN record exists for that
        /// credential and controller.
        /// </summary>
        public async Task<GetCredentialPinCodeOutput> GetCredentialPinCode(GetCredentialPinCodeInput input)
        {
            var pinData = await _credAppService.GetControllerPinCode(new ControllerPinCodeInput { Id = input.Id, ControllerId = input.ControllerId });
            if (pinData == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }
            // Retrieve extra info for logging.
            var credential = await _credAppService.GetCredentialForView(input.Id);
            string cardholderName = string.Empty;
            if (credential.CardHolderId != null)
            {
                var cardHolder = await GetCardHolderForEdit(new EntityDto { Id = (int)credential.CardHolderId });
                // The name is "Last, First", or just the last name when the first name is blank;
                // for example "Lee, Ann" or "Lee".
                cardholderName = string.IsNullOrWhiteSpace(cardHolder.CardHolderDto.FirstName) ? cardHolder.CardHolderDto.LastName : cardHolder.CardHolderDto.LastName + ", " + cardHolder.CardHolderDto.FirstName;
            }
            string decryptedPin = string.Empty;
            // An empty stored PIN is returned as an empty string without decrypting.
            if (!string.IsNullOrEmpty(pinData.PinCode))
            {
                byte[] encryptedPin = ByteArrayUtils.ConvertHexStringToByteArray(pinData.PinCode);
                decryptedPin = CryptoPrivate.DecryptCredential(encryptedPin);
            }
            // The view is logged as a ModifiedCardholder event under a device uid built for the
            // current operator. The event text names the credential and controller, plus the
            // cardholder when there is one.
            await EventServiceClient.RaiseOperatorDbEventAsync(new EventCosInfo
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Unassigned, 0, (int)AbpSession.UserId),
                OperatorId = AbpSession.UserId,
                EventCode = EventCode.ModifiedCardholder,
                ControllerId = input.ControllerId,
                CardHolderId = credential.CardHolderId,
                EventInfoData = new EventInfoData
                { 
                    OtherInfo = $"Viewed PIN code for credential '{credential.Name}' on controller '{pinData.ControllerName}'" + (cardholderName.IsNullOrEmpty() ? "" : ", Cardholder: " + cardholderName)
                }
            });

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


        /// <summary>
        /// Saves a credential's PIN for one controller and keeps the related state in line:
        /// per-operator PIN copies in the custom map, lock messages for controllers the credential
        /// gained or lost, and a role-changed notification when that set of controllers changed. It
        /// ends with the credential service's own save, which on success reloads PIN data and
        /// raises the audit event.
        /// </summary>
        public async Task SetControllerPinCode(SetControllerPinCodeInput input)
        {
            // Need credential ID for mapping PIN code to logged in user.
            var credentialId = input.Credential.Id;
            string addPinResult = string.Empty;
            string deletePinResult = string.Empty;


            // A deleted credential loses all of this operator's PIN copies and is saved with an
            // empty PIN.
            if (input.Credential.IsDeleted)
            { 
                // Deleting the credential.

                var deleteAssignedControllerIds = await _credAppService.GetCredentialControllerIds(credentialId);
                // The removal text is the localized PinRemoved string followed by the names of
                // every controller the credential was on, joined with ", ".
                if (deleteAssignedControllerIds.Count > 0)
                {
                    var pinResult = await _localizationManager.GetStringOrNullAsync(LocalizationSourceName, "PinRemoved");
                    deletePinResult = pinResult + ": " + string.Join(", ", await _controllersAppService.GetSelectedItemNames(deleteAssignedControllerIds));
                }
                // Delete custom map data for all controllers.
                await InitialisePinList(credentialId);
                input.PinCode = string.Empty;
            }
            else
            {
                // Saving the credential.
                var currentAssignedControllerIds = await _credAppService.GetAccessControllers(credentialId) ?? new List<int>();
                // Previous controllers come from the stored credential-controller data and current
                // ones from the access controllers; a null current list counts as empty, so every
                // previous controller counts as removed.
                var previousAssignedControllerIds = await _credAppService.GetCredentialControllerIds(credentialId);

                // Checked against the credentials that already have a user number on the target
                // controller.
                if (!(await GetCredentialsForController(input.ControllerId)).Contains(credentialId))
                {
                    // Reassigning the credential to another controller.
                    // There is no need to remove the PIN itself as the credential logic will remove controller credentials not assigned to them.
                    // But remove any saved PIN in the input for the logic handled here.
                    input.PinCode = string.Empty;
                }

                // Need to remove deleted controller IDs, and insert added controller ids.
                var deletedControllerIds = previousAssignedControllerIds.Except(currentAssignedControllerIds);
                // Example: previous {1, 2, 3} and current {2, 3, 4} give removed {1} and added
                // {4}. Each non-empty set adds its localized text with the controller names and
                // sends a lock message for those controllers.
                if (deletedControllerIds.Count() > 0)
                {
                    var pinResult = await _localizationManager.GetStringOrNullAsync(LocalizationSourceName, "PinRemoved");
                    deletePinResult = pinResult + ": " + string.Join(", ", await _controllersAppService.GetSelectedItemNames(deletedControllerIds));
                    // Deleted pin map to account for task controller's access rule locks.
                    await LockPinMapDataServiceClient.LockDeletedPinAsync(new LockPinMapDataMessage
                    {
                        CredentialId = credentialId,
                        ControllerIds = deletedControllerIds.ToList()
                    });
                }
                var addedControllerIds = currentAssignedControllerIds.Except(previousAssignedControllerIds);
                if (addedControllerIds.Count() > 0)
                {
                    var pinResult = await _localizationManager.GetStringOrNullAsync(LocalizationSourceName, "PinAssigned");
                    addPinResult = pinResult + ": " + string.Join(", ", await _controllersAppService.GetSelectedItemNames(addedControllerIds));
                    // Added pin map to account for task controller's access rule locks.
                    await LockPinMapDataServiceClient.LockAddedPinAsync(new LockPinMapDataMessage
                    {
                        CredentialId = credentialId,
                        ControllerIds = addedControllerIds.ToList()
                    });
                }
            }
            // An empty PIN, whether given that way or cleared above, stores no copy.
            if (!string.IsNullOrEmpty(input.PinCode))
            { 
                // Only save the encrypted pin for this controller.
                await StoreControllerPinInCustomMap((int)AbpSession.UserId.Value, credentialId, input.ControllerId, input.PinCode);
            }
            // Get the view to store for logging purposes.
            CredentialForViewDto? credentialView = await _credAppService.GetCredentialForView(credentialId);


            // The notification is sent only when the controller set changed; its change log holds
            // the added text followed directly by the removed text, with no separator between
            // them.
            if (!string.IsNullOrEmpty(addPinResult) || !string.IsNullOrEmpty(deletePinResult))
            {
                // Send a role changed notification that will trigger a role based access rule update.
                Auditing.UserAuditHelper userAuditHelper = new Auditing.UserAuditHelper(_localizationManager);
                userAuditHelper.InitUserAudit(new UserEditDto { UserName = AbpSession.GetUserName() }, new User(), (int)AbpSession.GetUserId());
                UmsAuditInfo umsAuditInfo = userAuditHelper.GetUmsAuditInfo();
                umsAuditInfo.ChangeLogs.Add(new ChangeLog("Credential", input.Credential.Name, addPinResult + deletePinResult));
                NotificationMsg message = new Auditing.NotificationMsg(MsgDetailTypes.RoleChanged, userAuditHelper.GetUmsAuditInfo());
                message.TenantId = AbpSession.TenantId;
                await NotificationServiceClient.SendNotificationAsync(message);
            }

            // The PIN log is started from the credential view read before the credential service's
            // save below.
            EventCosInfo eventInfo = new Auditing.PinCodeAuditHelper(_localizationManager).BeginPinLog(credentialId, credentialView);

            bool pinUpdated = await _credAppService.SetControllerPinCode(input);
            if (pinUpdated)
            {
                // The PIN service is told to reload, and the event is raised, only when the
                // credential service reports an update.
                await PinServiceClient.PinCodesDataReloadAsync();

                await EventServiceClient.RaiseOperatorDbEventAsync(eventInfo);
            }
        }

        /// <summary>
        /// Upserts the operator's copy of a PIN, keyed by map type, credential (ItemId), operator
        /// (PrimaryId) and controller (Number). An existing row gets the new text in place, with no
        /// explicit save here.
        /// </summary>
        private async Task StoreControllerPinInCustomMap(int userId, int credentialId, int controllerId, string encryptedPin)
        { 
            var record = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.ControllerCardPinCode && x.ItemId == credentialId && x.PrimaryId == userId && x.Number == controllerId);
            if (record != null)
            {
                record.Text = encryptedPin;
            }
            else
            {
                await _customMapRepository.InsertAsync(new CustomMap()
                {
                    MapType = MappingType.ControllerCardPinCode,
                    ItemId = credentialId,
                    PrimaryId = userId,
                    Number = controllerId,
                    Text = encryptedPin
                });
            }
        }

        /// <summary>
        /// Returns the distinct ids of credentials that have a user number on the controller.
        /// </summary>
        private async Task<List<int>> GetCredentialsForController(int controllerId)
        { 
            return await _userNumberRepository.GetAll().Where(un => un.ControllerId == controllerId).Select(un => un.CredentialId).Distinct().ToListAsync();
        }

        /// <summary>
        /// Removes this operator's PIN copies for the credential on every controller; copies kept
        /// by other operators stay.
        /// </summary>
        public async Task InitialisePinList(int credentialId)
        {
            int userId = (int)AbpSession.UserId.Value;
            await _customMapRepository.DeleteAsync(x => x.MapType == MappingType.ControllerCardPinCode && x.ItemId == credentialId && x.PrimaryId == userId);
        }

        /// <summary>
        /// Counts the distinct controllers that have a user number whose CredentialId equals the
        /// given id.
        /// </summary>
        public async Task<int> GetControllerAccessCount(int cardholderId)
        {
            return await _userNumberRepository.GetAll().Where(x => x.CredentialId == cardholderId).Select(x => x.ControllerId).Distinct().CountAsync();
        }

        /// <summary>
        /// Sets up region filter and selection, loads which regions have children for the
        /// HasChildren flag, and reads a true/false filter. The filter test checks for a substring
        /// of "true" or "false": "tr" sets true, and "fa" sets false. "e" is in both, so it sets
        /// true and then false, and false wins. "x" leaves _filterTrueFalse unchanged.
        /// </summary>
        private async Task PrepareDevicesQuery(ListCommonInput input)
        {
            await InitRegionFilterAndSelection(null);

            _hasChildrenList = await GetListRegionsHaveChildrenQuery(_regionMapRepository).ToListAsync();

            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                if ("true".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = true;
                }
                if ("false".Contains(input.Filter.ToLower()))
                {
                    _filterTrueFalse = false;
                }
            }
        }

        /// <summary>
        /// Lists the regions mapped to the cardholder in _cardholderId, not input.Id, limited to
        /// _selectedList and to non-deleted regions; returns an empty query when no user is logged
        /// in.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllRegionsAssignedQuery(ListCommonInput input)
        {
            if (!AbpSession.UserId.HasValue)
                return Enumerable.Empty<DeviceDto>().AsQueryable();

            var userId = (long)AbpSession.UserId;

            await PrepareDevicesQuery(input);

            var result = from regionMap in _regionMapRepository.GetAll()
                         join item in _regionRepository.GetAll().Where(reg => !reg.IsDeleted) on regionMap.ItemId equals item.Id
                         where regionMap.MapType == MappingType.RegionCardHolder && regionMap.PrimaryId == _cardholderId && _selectedList.Contains(regionMap.ItemId)
                         select new DeviceDto()
                         {
                             // HasChildren is checked against the list loaded in
                             // PrepareDevicesQuery; ParentId is null, so the list is flat.
                             Name = item.Name,
                             Id = item.Id,
                             ParentId = null,
                             HasChildren = _hasChildrenList.Contains(item.Id),
                             IsChildNodeOpen = false
                         };
            return result;
        }

        /// <summary>
        /// Lists every non-deleted region not already assigned; returns an empty query when no user
        /// is logged in. The assigned ids come from GetAllAssignedRegionsQuery and are fetched
        /// before PrepareDevicesQuery runs.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllRegionsUnassignedQuery(ListCommonInput input)
        {
            if (!AbpSession.UserId.HasValue)
                return Enumerable.Empty<DeviceDto>().AsQueryable();

            var userId = (long)AbpSession.UserId;

            // Get list of assigned ids to exclude.
            var assignedIds = await GetAllAssignedRegionsQuery(input);

            await PrepareDevicesQuery(input);

            var result = from item in _regionRepository.GetAll().Where(reg => !reg.IsDeleted && !assignedIds.Contains(reg.Id))
                         select new DeviceDto()
                         {
                             Name = item.Name,
                             Id = item.Id,
                             ParentId = null,
                             HasChildren = _hasChildrenList.Contains(item.Id),
                             IsChildNodeOpen = false
                         };
            return result;
        }

        /// <summary>
        /// Loads the region selection and starts a cardholder audit whose change log the callers
        /// extend. The Completed handler reads _cardHolderAuditHelper when it runs, not when it is
        /// added, so once the unit of work completes it sends the helper created further down.
        /// </summary>
        protected async Task PrepareSelectedListAndAudit(int cardholderId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_cardHolderAuditHelper != null)
                {
                    await _cardHolderAuditHelper.SendAuditLog();
                }
            };
            // Stored in a field because the background handlers and query builders read it later.
            _cardholderId = cardholderId;
            await PrepareSelectedList(DeviceType.Regions);

            CardHolder record = await _cardHolderRepository.FirstOrDefaultAsync(_cardholderId);
            var cardholderDto = new ModifyCardHolderDto
            {
                CardHolderDto = new CardHolderEdit()
            };
            // The stored record is mapped into an edit DTO so that the audit begins from the
            // current values.
            ObjectMapper.Map(record, cardholderDto.CardHolderDto);

            _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
            _cardHolderAuditHelper.InitCardHolderAudit(cardholderDto, record, _userId);
            _cardHolderAuditHelper.BeginChangeLog(cardholderDto.CardHolderDto, record);
        }

        /// <summary>
        /// Records the audit for assigning the selected regions now, and leaves the actual
        /// assignment to a background task started once the unit of work completes. This handler is
        /// added before the audit handler in PrepareSelectedListAndAudit, so it is invoked first.
        /// Always returns true.
        /// </summary>
        private async Task<bool> AssignSelectedRegions(int cardholderId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(AssignSelectedRegionsBackground, CancellationToken.None);
            };
            // Tells GetSelectedRegionItemsQuery that a select-all means every region not yet
            // assigned.
            _assignSelectedItems = true;
            await PrepareSelectedListAndAudit(cardholderId);

            foreach (int id in _selectedList)
            {
                Region region = await _regionRepository.FirstOrDefaultAsync(id);
                // Each selected region that still exists gets a change entry from "None" to its
                // name; ids with no region are skipped.
                if (region != null)
                {
                    _cardHolderAuditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog { Field = "Region", Old = "None", New = region.Name });
                }
            }
            return true;
        }

        /// <summary>
        /// Runs after the unit of work completes, using the cardholder and selection saved in
        /// fields, then refreshes region permissions for the same ids.
        /// </summary>
        private async Task AssignSelectedRegionsBackground()
        {
            AssignRegionsDto assignedRegions = new AssignRegionsDto()
            {
                RegionIds = (IList<int>)_selectedList,
                Id = _cardholderId
            };
            await _regionsAppService.AddCardholderAssignedRegionsBackground(assignedRegions, _userId);
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }

        /// <summary>
        /// Mirrors AssignSelectedRegions: audit entries go from the region name to "None", and the
        /// background task removes the mappings. Always returns true.
        /// </summary>
        private async Task<bool> UnassignSelectedRegions(int cardholderId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignSelectedRegionsBackground, CancellationToken.None);
            };
            // A select-all here means every region currently assigned.
            _assignSelectedItems = false;
            await PrepareSelectedListAndAudit(cardholderId);

            foreach (int id in _selectedList)
            {
                Region region = await _regionRepository.FirstOrDefaultAsync(id);
                if (region != null)
                {
                    _cardHolderAuditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog { Field = "Region", Old = region.Name, New = "None" });
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the mappings for the saved selection, then refreshes region permissions for the
        /// same ids.
        /// </summary>
        private async Task UnassignSelectedRegionsBackground()
        {
            AssignRegionsDto assignedRegions = new AssignRegionsDto()
            {
                RegionIds = (IList<int>)_selectedList,
                Id = _cardholderId
            };
            await _regionsAppService.RemoveCardholderAssignedRegionsBackground(assignedRegions, _userId);
            _servicePermissionManager.RefreshRegionsPermission(_selectedList);
        }

        /// <summary>
        /// Gives the ids the user selected. With select-all, the selection is every region in the
        /// list being acted on for the cardholder in _cardholderId: unassigned regions when
        /// assigning, and assigned ones when removing.
        /// </summary>
        private IQueryable<int> GetSelectedRegionItemsQuery()
        {
            if (_allSelected)
            {
                var listCommonInput = new ListCommonInput
                {
                    Id = _cardholderId,
                    OnlySelected = true
                };

                Task<IQueryable<DeviceDto>> query = null;
                if (_assignSelectedItems)
                {
                    query = GetAllRegionsUnassignedQuery(listCommonInput);
                }
                else
                {
                    query = GetAllRegionsAssignedQuery(listCommonInput);
                }
                // .Result blocks on the async query builder because this method is synchronous.
                return query.Result.Select(x => x.Id);
            }
            else
            {
                // Otherwise the explicit selection is resolved against the region repository.
                return GetSelectedItemsQuery(_regionRepository);
            }
        }

        /// <summary>
        /// Passes the assigned-id query and the assigned-region list builder to
        /// SelectAllAssignedHelper, which produces the count.
        /// </summary>
        public async Task<int> SelectAllAssignedRegions(ListCommonInput input)
        {
            return await SelectAllAssignedHelper(input, GetAllAssignedRegionsQuery, GetAllRegionsAssignedQuery);
        }
    }
}
