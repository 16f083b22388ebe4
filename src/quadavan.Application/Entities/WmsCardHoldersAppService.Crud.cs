/*
 * Creates, updates, deletes and reads cardholder records, along with their custom field values,
 * photo and notes blobs, region and MELLALIO map rows, and access-group (UAG) link. Create and
 * Update both run the input through ValidateCardholderInputData before writing anything, and that
 * method normalizes the UAG fields on the input it is given. Update then compares the stored UAG
 * link with the incoming one to pick a packet helper, and only after that does
 * UpdateCardholderDetails map the changes onto the entity. The instance field _cardholderId is
 * shared state: Create and UpdateCardholderDetails set it, Create resets it to -1, and Delete sets
 * it so that a unit-of-work Completed handler can read it later. The navigation methods order the
 * filtered query by last name and then id to step between records.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Localization;
using Abp.Runtime.Validation;
using Abp.UI;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        #region Validation CRUD

        [AbpAuthorize(AppPermissions.Pages_CardHolders_Edit)]
        protected virtual async Task Update(CreateOrEditCardHolderDto input)
        {
            // The stored row is read before validation so that the region check and the UAG
            // comparison below use the persisted values, not the incoming ones.
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync((int)input.CardHolderDto.Id);
            if (cardHolder != null)
            {
                // Validation must run before the UAG comparison because it turns a null input
                // UAGLinked into false and may clear the input UAGId, and the branches below
                // depend on both.
                await ValidateCardholderInputData(input);
                await CheckAllowedRegionPermission(cardHolder.RegionId);

                // Turns a stored null into false so that the equality checks below compare two
                // non-null flags; otherwise null versus false would look like a change in the link
                // state.
                cardHolder.UAGLinked = cardHolder.UAGLinked == null ? false : cardHolder.UAGLinked;

                // Both sides are linked but the group differs. The cast is safe here because
                // validation rejects a linked input whose UAGId is not greater than 0. For
                // example, stored UAG 4 and input UAG 7 call the helper with 7.
                if (cardHolder.UAGLinked == true && input.CardHolderDto.UAGLinked == true && cardHolder.UAGId != input.CardHolderDto.UAGId)
                {
                    await AddUserDeletePacketsForUag((int)input.CardHolderDto.UAGId, cardHolder.Id);
                }
                else if(input.CardHolderDto.UAGLinked != cardHolder.UAGLinked)
                {
                    // The link flag changed. Going from linked to unlinked builds delete packets
                    // for the removed group. Going from unlinked to linked adds packets for the
                    // new group, and validation has already guaranteed that its id is positive.
                    if (input.CardHolderDto.UAGLinked == false)
                    {
                        await BuildDeletePacketsForUagRemoved(cardHolder.Id);
                    }
                    else
                    {
                        await AddUserDeletePacketsForUag((int)input.CardHolderDto.UAGId, cardHolder.Id);
                    }

                    // After any change in the link state, every MELLALIO map row of type
                    // Cardholder for this cardholder is removed in a single set-based delete,
                    // without loading the rows.
                    await _mellalioMapRepository.GetAll().Where(x => x.MapType == MELLALIOMapType.Cardholder && x.PrimaryId == cardHolder.Id).ExecuteDeleteAsync();
                }

                else
                {
                    // The link state and group are unchanged, or both sides are unlinked. In
                    // either case the stored UAGId overwrites the input value, so the mapping
                    // below keeps the existing group. This also undoes the null that validation
                    // may have set.
                    input.CardHolderDto.UAGId = cardHolder.UAGId;
                }
                
                await UpdateCardholderDetails(input.CardHolderDto, cardHolder);

            }
            else
            {
                var localizedEntityName = L("CardHolder");
                // A missing id is reported as a localized not-found error, and nothing is
                // validated or written.
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", localizedEntityName, input.CardHolderDto.Id));
            }
        }

        private async Task UpdateCardholderDetails(CardHolderEdit cardHolderDto, CardHolder cardHolder)
        {
            // Stores the id in the shared field that Delete's Completed handler and the other
            // partial-class code read.
            _cardholderId = cardHolder.Id;
            _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
            _cardHolderAuditHelper.InitCardHolderAudit(new CreateOrEditCardHolderDto { CardHolderDto = cardHolderDto }, cardHolder, (int)AbpSession.UserId, DbActionType.Modified);
            // The change log is started before ObjectMapper.Map runs. If the order were reversed,
            // the comparison would see the entity already overwritten and record no differences.
            _cardHolderAuditHelper.BeginChangeLog(cardHolderDto, cardHolder); //build changelog by comparing

            ObjectMapper.Map(cardHolderDto, cardHolder);
            // The panel user name is derived again from the mapped first and last names, so it
            // follows any rename.
            cardHolder.PanelUserName = TcUtility.BuildPanelUserName(cardHolder.FirstName, cardHolder.LastName);

            if (!cardHolderDto.WebPassword.IsNullOrEmpty())
            {
                // Only non-empty passwords of 30 characters or fewer are passed to
                // GenerateWebPassword and stored on the entity here.
                if (cardHolderDto.WebPassword.Length <= 30)
                {
                    cardHolder.WebPassword = CryptoHelper.GenerateWebPassword(cardHolderDto.WebPassword);
                }
            }

            // A null list leaves the existing custom values untouched. An empty list is different:
            // UpdateCustomData then deletes every custom value of this cardholder.
            if (cardHolderDto.UserDefinedDataDtos != null)
            {
                await UpdateCustomData(cardHolder, cardHolderDto.UserDefinedDataDtos);
            }
        }

        private async Task ValidateCardholderInputData(CreateOrEditCardHolderDto input)
        {
            // Errors are collected rather than thrown one at a time, so a single
            // AbpValidationException reports every bad field together.
            var validationErrors = new List<ValidationResult>();
            // The department must exist. A missing one adds an error under "departmentId".
            var department = await _departmentRepository.FirstOrDefaultAsync(input.CardHolderDto.DepartmentId);

            if (department == null)
            {
                validationErrors.Add(new ValidationResult("Invalid department id supplied", new[] { "departmentId" }));
            }

            // An empty email skips both the format check and the duplicate check.
            if (!input.CardHolderDto.Email.IsNullOrEmpty())
            {
                if (!TcUtility.IsValidEmail(input.CardHolderDto.Email))
                {
                    validationErrors.Add(new ValidationResult($"Invalid email supplied", new[] { "email" }));
                }

                // The duplicate search excludes the record whose id equals the input id, so
                // updating a cardholder without changing its email does not collide with itself.
                var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(x => x.Email == input.CardHolderDto.Email && x.Id != input.CardHolderDto.Id);
                if (cardholder != null)
                {
                    validationErrors.Add(new ValidationResult($"Email supplied is duplicated", new[] { "email" }));
                }
            }

            // Mutates the caller's DTO. Update relies on this normalized value after validation
            // returns.
            input.CardHolderDto.UAGLinked = input.CardHolderDto.UAGLinked == null ? false : input.CardHolderDto.UAGLinked;
            // The group is looked up only for a positive UAGId. A null or non-positive id compares
            // false and leaves uag null.
            UnifiedAccessGroup uag = input.CardHolderDto.UAGId > 0 ? await _uagRepository.FirstOrDefaultAsync((int)input.CardHolderDto.UAGId) :  null;

            // When linked, a positive UAGId that names an existing group is required. A missing or
            // non-positive id gives "UAG id is required", and an unknown positive id gives
            // "Invalid UAG id supplied".
            if (input.CardHolderDto.UAGLinked == true)
            {
                if (input.CardHolderDto.UAGId > 0)
                {
                    if (uag == null)
                    {
                        validationErrors.Add(new ValidationResult($"Invalid UAG id supplied", new[] { "uagId" }));
                    }
                }
                else
                {
                    validationErrors.Add(new ValidationResult("UAG id is required", new[] { "uagId" }));
                }
               
            }
            else if(uag == null)
            {
                input.CardHolderDto.UAGId = null;
            }

            // Throws only after every check has run, with all collected errors attached.
            if (validationErrors.Count > 0)
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.",
                    validationErrors);
            
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create)]
        protected virtual async Task Create(CreateOrEditCardHolderDto input)
        {
            // Validation runs first, so a new cardholder gets the same department, email and UAG
            // rules as an update.
            await ValidateCardholderInputData(input);

            var cardholder = ObjectMapper.Map<CardHolder>(input.CardHolderDto);

            // The tenant comes from the session only when one is present. Otherwise the mapped
            // value stays.
            if (AbpSession.TenantId != null)
            {
                cardholder.TenantId = AbpSession.TenantId;
            }

            cardholder.PanelUserName = TcUtility.BuildPanelUserName(cardholder.FirstName, cardholder.LastName);

            // Unlike UpdateCardholderDetails, no length limit is applied before the password is
            // passed to GenerateWebPassword.
            if (!input.CardHolderDto.WebPassword.IsNullOrEmpty())
            {
                cardholder.WebPassword = CryptoHelper.GenerateWebPassword(input.CardHolderDto.WebPassword);
            }

            // The row is inserted first so that its generated id is available for the photo, the
            // custom maps and the copy maps below. The id is also written back onto the input DTO.
            _cardholderId = await _cardHolderRepository.InsertAndGetIdAsync(cardholder);
            input.CardHolderDto.Id = _cardholderId;

            // A default region is assigned only when the input names none and this is not a copy.
            // When copying, the source's region maps are copied further down instead.
            if (!cardholder.RegionId.HasValue && input.CopyEntityId == 0)
            {
                cardholder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                await _regionMapRepository.InsertAsync(new RegionMap {MapType = RegionMapType.Cardholder, RegionId = cardholder.RegionId.Value, PrimaryId = _cardholderId});
            }

            // The photo goes through AddOrUpdatePhoto. That method finds the cardholder by the new
            // id, checks the region permission and raises its own photo event.
            if (!string.IsNullOrEmpty(input.CardHolderDto.Base64Image))
            {
                var dto = new PhotoDto { Id = _cardholderId };
                dto.Base64Data = input.CardHolderDto.Base64Image;
                await AddOrUpdatePhoto(dto);
            }

            if (input.CardHolderDto.UserDefinedDataDtos != null)
            {
                // Each supplied custom value becomes one CustomMap row keyed by the new cardholder
                // id and the field id, stamped with the session tenant and user.
                foreach (var customFieldDto in input.CardHolderDto.UserDefinedDataDtos)
                {
                    var customMap = new CustomMap
                    {
                        CreationTime = DateTime.Now,
                        PrimaryId = _cardholderId,
                        ItemId = customFieldDto.Id,
                        MapType = MappingType.Cardholder,
                        Text = customFieldDto.Text,
                        Number = customFieldDto.Number,
                        DateTime1 = customFieldDto.DateTime1,
                        DateTime2 = customFieldDto.DateTime2,
                        TenantId = AbpSession.TenantId,
                        CreatorUserId = AbpSession.UserId
                    };
                    await _customMapRepository.InsertAsync(customMap);
                }
            }

            ///add copy map
            if (input.CopyEntityId > 0 && _cardholderId > 0)
            {
                var cardholderCopy = await _cardHolderRepository.FirstOrDefaultAsync(input.CopyEntityId);

                // The UAG group and link flag are copied from the source cardholder when it
                // exists. A missing source leaves the values from the input.
                if (cardholderCopy != null)
                {
                    cardholder.UAGId = cardholderCopy.UAGId;
                    cardholder.UAGLinked = cardholderCopy.UAGLinked;
                }

                // Despite the variable name, this collects the MELLALIOId values from the source's
                // Cardholder-type MELLALIO maps.
                var originalRegionIDs =
                    await _mellalioMapRepository.GetAll().Where(cmap =>
                                cmap.MapType == MELLALIOMapType.Cardholder && cmap.PrimaryId == input.CopyEntityId)
                            .Select(cmap => cmap.MELLALIOId)
                            .ToListAsync();

           
                
                // Each source MELLALIO id gets a matching map row that points at the new
                // cardholder.
                foreach (var originalRegionID in originalRegionIDs)
                {
                    await _mellalioMapRepository.InsertOrUpdateAsync(new MELLALIOMap
                    {
                        MELLALIOId = originalRegionID,
                        MapType = MELLALIOMapType.Cardholder,
                        PrimaryId = _cardholderId
                    });
                }

                // Reads the region ids mapped to the source cardholder and hands them to the
                // regions service to assign to the new one.
                var copiedRegionMapIDs = await _regionMapRepository.GetAll()
                    .Where(map => map.MapType == RegionMapType.Cardholder && map.PrimaryId == input.CopyEntityId).Select(map => map.RegionId).ToListAsync();


                var dto = new AssignRegionsDto();
                dto.RegionIds = copiedRegionMapIDs;
                dto.Id = _cardholderId;
                
                await  _regionsAppService.AddCardholderAssignedRegions(dto);
            }

            
            // The audit helper is initialized with the final entity, after the copy step has
            // possibly changed its UAG fields.
            _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
            _cardHolderAuditHelper.InitCardHolderAudit(input, cardholder, (int)AbpSession.UserId,
                DbActionType.Added);

            // Resets the shared id to -1. Delete's Completed handler treats -1 as "no delete
            // request to send".
            _cardholderId = -1;
        }


        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task Delete(EntityDto input)
        {
            // Registered before the lookup. The handler reads _cardholderId when the unit of work
            // completes, not now, so it sees the id assigned further down and sends the panel
            // delete request for it unless the field holds -1.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_cardholderId != -1)
                {
                    await CardHolderServiceClient.DeleteUserRequestAsync(_cardholderId);
                }
            };

            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                // The region permission is checked before any delete runs, so a disallowed caller
                // removes nothing.
                await CheckAllowedRegionPermission(cardholder.RegionId);

                _cardholderId = input.Id;

                // The cardholder, its credentials and its Cardholder-type MELLALIO maps are
                // deleted in one sequence, and the delete event follows.
                await _cardHolderRepository.DeleteAsync(input.Id);
                await _credentialRepository.DeleteAsync(x => x.CardHolderId == input.Id);
                await _mellalioMapRepository.DeleteAsync(x => x.PrimaryId == input.Id && x.MapType == MELLALIOMapType.Cardholder);

                // The event carries the name built from the entity loaded before deletion.
                await RaiseCommonDbActionEventAsync(DeviceType.CardHolder, DbActionType.Deleted, _cardholderId,
                    CardHolderAuditHelper.BuildCardholderName(cardholder), cardholder.RegionId,
                    null, _cardholderId, null);
            }
            else
            {
                var localizedEntityName = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", localizedEntityName, input.Id));
            }
        }
        #endregion
        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<CardHolderForViewDto> GetCardHolderForView(int id)
        {
            // GetAsync is used here, so a missing id surfaces through the repository rather than
            // through the localized not-found message used elsewhere in this class.
            var cardholderForView = ObjectMapper.Map<CardHolderForViewDto>(await _cardHolderRepository.GetAsync(id));
            // The stored password hash is blanked, so the view DTO never returns it.
            cardholderForView.WebPassword = null;
            return cardholderForView;
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<CardHolderForEditDto> GetCardHolderForEdit(EntityDto input)
        {
            return await ReadCardHolderData(input.Id);
        }

       [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<int> GetNextCardHolderForEdit(int currentId, GetAllWmsCommonsInput filters)
        {
            var records = await GetAllQuery(filters);
            // The filtered records are sorted by last name and then id, and enumerated in memory
            // so that SkipWhile can run.
            var sortedRecords = records.OrderBy("lastname, id asc").AsEnumerable();
            // Skips up to the current record and takes the one after it. For example, with the
            // order [5, 2, 9], current 2 returns 9. Current 9, or an id not in the list, finds
            // nothing, so currentId comes back unchanged.
            var nextItem = sortedRecords.SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();
            
            return nextItem?.Id ?? currentId;
        }

       
       [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<int> GetPreviousCardHolderForEdit(int currentId, GetAllWmsCommonsInput filters)
        {
            var records = await GetAllQuery(filters);
            var sortedRecords = records.OrderBy("lastname, id asc").AsEnumerable();
            // Uses the same order reversed. With [5, 2, 9], current 2 returns 5, and current 5
            // returns 5.
            var prevItem = sortedRecords.Reverse().SkipWhile(e => e.Id != currentId).Skip(1).FirstOrDefault();
            
            return prevItem?.Id ?? currentId;
        }

        public async Task<FirstLastDto> GetFirstAndLastIds(GetAllWmsCommonsInput filters)
        {
            var firstId = 0;
            var lastId = 0;
            var filteredCardHolders = await GetAllQuery(filters);
            // An empty filter result returns 0 for both ids. Otherwise the first and last ids are
            // taken from the same last-name-then-id order that the navigation methods use.
            if (await filteredCardHolders.AnyAsync())
            {
                firstId = filteredCardHolders.OrderBy("lastname, id asc").FirstOrDefault().Id;
                lastId = filteredCardHolders.OrderBy("lastname, id asc").LastOrDefault().Id;
            }
            return new FirstLastDto { FirstId = firstId, LastId = lastId };
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create, AppPermissions.Pages_CardHolders_Edit)]
        public async Task AddOrUpdatePhoto(PhotoDto input)
        {
            // The localized blob type name serves the size error and the not-found error alike.
            var blobTypeText = L($"{BlobType.Photo}");
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            // A missing cardholder and empty image data both end in the same not-found error
            // below.
            if (cardholder != null && !string.IsNullOrEmpty(input.Base64Data))
            {
                await CheckAllowedRegionPermission(cardholder.RegionId);
                var blobData = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == cardholder.Id && x.BlobType == BlobType.Photo);

                // The action type records whether a photo row already existed, so the event
                // reports Modified or Added.
                var dataType = DbActionType.Modified;
                if (blobData == null)
                {
                    blobData = new BlobData { RefId = input.Id, BlobType = BlobType.Photo };
                    dataType = DbActionType.Added;
                }

                // Input longer than 13981017 characters is rejected before any bytes are decoded
                // or written.
                if (input.Base64Data.Length > 13981017)
                {
                    throw new UserFriendlyException(0, L("PhotoMaxFileSizeExceeded", blobTypeText, input.Id));
                }

                // The base64 text is converted to bytes and saved, inserting a new row or updating
                // the existing one.
                blobData.Content = GetBase64Bytes(input.Id, input.Base64Data, BlobType.Photo);
                await _blobDataRepository.InsertOrUpdateAsync(blobData);

                // The event names the cardholder with "'s photo" appended, so the photo change is
                // logged against the cardholder.
                await RaiseCommonDbActionEventAsync(DeviceType.CardHolder, dataType, cardholder.Id,
                    CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s photo", cardholder.RegionId,
                    null, cardholder.Id, null);
            }
            else
            {
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create, AppPermissions.Pages_CardHolders_Edit)]
        public async Task AddOrUpdateNotes(BlobDto input)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                await CheckAllowedRegionPermission(cardholder.RegionId);

                var blobData = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == cardholder.Id && x.BlobType == BlobType.Note);

                var dataType = DbActionType.Modified;
                if (blobData == null)
                {
                    blobData = new BlobData { RefId = input.Id, BlobType = BlobType.Note };
                    dataType = DbActionType.Added;
                }

                // Notes text that is not null is saved. Null removes any existing note rows, so
                // clearing the notes deletes them.
                if (input.Base64Data != null)
                {
                    blobData.Content = GetBase64Bytes(input.Id, input.Base64Data, BlobType.Photo);
                    await _blobDataRepository.InsertOrUpdateAsync(blobData);
                }
                else
                {
                    await _blobDataRepository.DeleteAsync(x => x.RefId == input.Id && x.BlobType == BlobType.Note);
                }

                // The event is raised whether the notes were saved or deleted.
                await RaiseCommonDbActionEventAsync(DeviceType.CardHolder, dataType, cardholder.Id,
                    CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s notes", cardholder.RegionId,
                    null, cardholder.Id, null);
            }
            else
            {
                var blobTypeText = L($"{BlobType.Note}");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task DeletePhoto(EntityDto input)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                await CheckAllowedRegionPermission(cardholder.RegionId);

                // Deletes every photo row for the cardholder. The Deleted event is raised even
                // when no row existed.
                await _blobDataRepository.DeleteAsync(x => x.RefId == input.Id && x.BlobType == BlobType.Photo);

                await RaiseCommonDbActionEventAsync(DeviceType.CardHolder, DbActionType.Deleted, input.Id,
                    CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s photo", cardholder.RegionId,
                    null, input.Id, null);
            }
            else
            {
                var localizedEntityName = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", localizedEntityName, input.Id));
            }
        }

        #region Helper
        private async Task UpdateCustomData(CardHolder cardholder, IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            // Loads the existing custom values once. The three sets below compare the item ids of
            // these rows with the ids in the incoming list.
            var existingCustomMaps = await _customMapRepository.GetAllListAsync(cm => cm.PrimaryId == cardholder.Id
                                                                         && cm.MapType == MappingType.Cardholder
            );

            // For example, existing items {1, 2} and incoming {2, 3} give create {3}, update {2}
            // and delete {1}.
            var createCustoms = userDefinedDataDtos.Where(c => existingCustomMaps.All(m => m.ItemId != c.Id));
            var updateCustoms = existingCustomMaps.Where(c => userDefinedDataDtos.Any(m => m.Id == c.ItemId));
            var deleteCustoms = existingCustomMaps.Where(c => userDefinedDataDtos.All(m => m.Id != c.ItemId));

            var customMap = new CustomMap();
            foreach (var dto in createCustoms)
            {
                customMap = new CustomMap
                {
                    CreationTime = DateTime.Now,
                    TenantId = AbpSession.TenantId,
                     CreatorUserId = AbpSession.UserId,
                    PrimaryId = cardholder.Id,
                    ItemId = dto.Id,
                    MapType = MappingType.Cardholder,
                    Text = dto.Text,
                    Number = dto.Number,
                    DateTime1 = dto.DateTime1,
                    DateTime2 = dto.DateTime2
                };
                await _customMapRepository.InsertAsync(customMap);
            }

            foreach (var updateCustom in updateCustoms)
            {
                customMap = updateCustom;
                // If the incoming list holds duplicate ids, the first match supplies the values.
                var customFieldDto = userDefinedDataDtos.First(m => m.Id == customMap.ItemId);
                customMap.Text = customFieldDto.Text;
                customMap.Number = customFieldDto.Number;
                customMap.DateTime1 = customFieldDto.DateTime1;
                customMap.DateTime2 = customFieldDto.DateTime2;
                await _customMapRepository.InsertOrUpdateAsync(customMap);
            }

            // Rows whose item id is absent from the incoming list are removed, so the list must
            // contain every value the caller wants to keep.
            foreach (var deleteCustom in deleteCustoms)
            {
                await _customMapRepository.DeleteAsync(deleteCustom);
            }
        }

        private async Task<CardHolderForEditDto> ReadCardHolderData(int id)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(id);

            // A missing id raises the same localized not-found error that Update uses.
            if (cardholder == null)
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", L("CardHolder"), id));

            var cardholderForEditDto = new CardHolderForEditDto { CardHolderDto = ObjectMapper.Map<CardHolderEdit>(cardholder) };

            var userDefinedDataList = new List<UserDefinedDataDto>();
            var customMaps = _customMapRepository.GetAll().Where(m => m.PrimaryId == cardholder.Id && m.MapType == MappingType.Cardholder).ToList();
            foreach (var customMap in customMaps)
            {
                // Each custom value is matched to its field definition. Values whose field no
                // longer exists are left out of the result.
                var customField = _customFieldRepository.GetAll().FirstOrDefault(c => c.Id == customMap.ItemId);
                if (customField != null)
                {
                    userDefinedDataList.Add(new UserDefinedDataDto
                    {
                        Id = customField.Id,
                        Text = customMap.Text,
                        Number = customMap.Number,
                        DateTime1 = customMap.DateTime1,
                        DateTime2 = customMap.DateTime2
                    });
                }
            }

            // The group name is filled in only when the stored UAGId resolves to an existing
            // group. Otherwise UAGName keeps whatever the mapper set.
            var uag = cardholder.UAGId.HasValue ? _uagRepository.FirstOrDefault(cardholder.UAGId.Value) : null;
            
            if(uag != null)
            {
                var uagName = uag.Name;
                cardholderForEditDto.CardHolderDto.UAGName = uagName;
            }
           
           
            cardholderForEditDto.CardHolderDto.UserDefinedDataDtos = userDefinedDataList;
            // The photo and notes are loaded from the blob store into the edit DTO, so a single
            // call returns the whole record for editing.
            cardholderForEditDto.CardHolderDto.Base64Image = await LoadBlobData(_blobDataRepository, cardholder.Id, BlobType.Photo);
            cardholderForEditDto.CardHolderDto.Notes = await LoadBlobData(_blobDataRepository, cardholder.Id, BlobType.Note);

            return cardholderForEditDto;
        }

        #endregion
    }
}
