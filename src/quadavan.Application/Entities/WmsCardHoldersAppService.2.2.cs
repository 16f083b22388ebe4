/*
 * Handles the cardholder side of the service: creating, updating and deleting cardholders, their
 * photo, notes and custom fields, plus record navigation and creating a UAG. Create and Update
 * both run ValidateCardholderInputData first, which rejects bad input and normalises the DTO's UAG
 * fields that Update then compares against the stored entity. The shared field _cardholderId
 * carries the id being worked on between these methods, the audit helper and the unit-of-work
 * completion handler that Delete registers; Create sets it back to -1 when it finishes. Changes to
 * a cardholder, its photo or notes raise a common DB action event carrying the cardholder's name
 * and region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Extensions;
using Abp.UI;
using Abp.Linq.Extensions;
using Abp.Domain.Repositories;
using Abp.Runtime.Validation;
using Abp.Domain.Entities;

using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Auditing;
using AutoMapper;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        /// <summary>
        /// Loads the stored cardholder, validates the input, checks region access, works out UAG
        /// changes, then maps the DTO onto the tracked entity. Throws a user-friendly not-found
        /// error when the id matches no record.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Edit)]
        protected virtual async Task Update(CreateOrEditCardHolderDto input)
        {
            // Id.Value assumes an edit request always carries an id; a missing id throws here
            // before any lookup.
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync(input.CardHolderDto.Id.Value);
            if (cardHolder != null)
            {
                // Validation must run before the UAG comparison below, because it turns a null
                // input UAGLinked into false.
                await ValidateCardholderInputData(input);

                await CheckAllowedRegionPermission(cardHolder.RegionId);

                // With a null stored flag read as false, a stored null and an input false are not
                // treated as a link change by the comparison below.
                if(cardHolder.UAGLinked == null){
                    cardHolder.UAGLinked = false;
                }

                // Linked before and after but to a different UAG: only the change packets are
                // built, and the MELLALIO maps are kept. Example: stored UAG 5, input UAG 7, both
                // linked, calls BuildDeletePacketsForUagChanged(id, 7). UAGId!.Value holds because
                // validation requires a positive id whenever UAGLinked is true.
                if(cardHolder.UAGLinked == true && input.CardHolderDto.UAGLinked == true && cardHolder.UAGId != input.CardHolderDto.UAGId){
                    await BuildDeletePacketsForUagChanged(cardHolder.Id, input.CardHolderDto.UAGId!.Value);
                }
                else if(input.CardHolderDto.UAGLinked != cardHolder.UAGLinked)
                {

                    // The link flag flipped. Linked to unlinked builds removal packets; unlinked
                    // to linked builds change packets for the new UAG. In both cases the
                    // cardholder's own MELLALIO maps are then cleared.
                    if(input.CardHolderDto.UAGLinked == false){
                        await BuildDeletePacketsForUagRemoved(cardHolder.Id);
                    }else{
                        await BuildDeletePacketsForUagChanged(cardHolder.Id, input.CardHolderDto.UAGId!.Value);
                    }

                    // ExecuteDeleteAsync runs straight against the database as one bulk delete.
                    await _mellalioMapRepository.GetAll().Where(x => x.MapType == MELLALIOMapType.Cardholder && x.PrimaryId == cardHolder.Id).ExecuteDeleteAsync();
                }

                // Stored in the shared field so other code working on this request sees which
                // cardholder is being edited.
                _cardholderId = cardHolder.Id;

                _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
                _cardHolderAuditHelper.InitCardHolderAudit(input, cardHolder, (int)AbpSession.UserId!, DbActionType.Modify);
                // The change log begins before ObjectMapper.Map below, so it gets the entity while
                // it still holds its stored values.
                _cardHolderAuditHelper.BeginChangeLog(input.CardHolderDto, cardHolder);

                // Copy the changes from the dto to the entity
                ObjectMapper.Map(input.CardHolderDto, cardHolder);

                // The panel user name is rebuilt after mapping so it follows any change to first
                // or last name.
                cardHolder.PanelUserName = TcUtility.BuildPanelUserName(cardHolder.FirstName, cardHolder.LastName);
                // The password is hashed only when it is non-empty and at most 30 characters.
                // Otherwise the entity keeps whatever value it has after mapping.
                if (!string.IsNullOrEmpty(input.CardHolderDto.WebPassword) && input.CardHolderDto.WebPassword.Length <= 30)
                {
                    cardHolder.WebPassword = CryptoHelper.GenerateWebPassword(input.CardHolderDto.WebPassword);
                }

                // Update the custom data
                if (input.CardHolderDto.UserDefinedDataDtos != null)
                {
                    // Only custom values that already have a stored row are changed; see
                    // UpdateCustomData.
                    await UpdateCustomData(cardHolder, input.CardHolderDto.UserDefinedDataDtos);
                }
            }
            else
            {
                string entityTitle = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", entityTitle, input.CardHolderDto.Id));
            }
        }

        /// <summary>
        /// Gathers every problem into one list and throws a single AbpValidationException, so the
        /// caller gets all field errors at once rather than just the first.
        /// </summary>
        private async Task ValidateCardholderInputData(CreateOrEditCardHolderDto input)
        {
            var validationErrors = new List<ValidationResult>();

            if (await _departmentRepository.FirstOrDefaultAsync(input.CardHolderDto.DepartmentId) == null)
            {
                validationErrors.Add(new ValidationResult("Invalid department id supplied", ["departmentId"]));
            }

            // Check the email is valid and not duplicated
            if (!input.CardHolderDto.Email.IsNullOrEmpty())
            {
                // An invalid email is still checked for duplicates, so both errors can be reported
                // for the email field.
                if (!TcUtility.IsValidEmail(input.CardHolderDto.Email!)) validationErrors.Add(new ValidationResult("Invalid email supplied", ["email"]));

                // The duplicate check skips the cardholder's own id, so an update that keeps its
                // existing email does not clash with itself.
                if (await _cardHolderRepository.FirstOrDefaultAsync(x => x.Email == input.CardHolderDto.Email && x.Id != input.CardHolderDto.Id)! != null)
                {
                    validationErrors.Add(new ValidationResult("Email supplied is duplicated", ["email"]));
                }
            }

            if(input.CardHolderDto.UAGLinked == null){
                input.CardHolderDto.UAGLinked = false;
            }

            // A UAG is looked up only for a positive id; a null or zero id leaves targetUag null.
            var targetUag = (input.CardHolderDto.UAGId > 0)
                ? await _uagRepository.FirstOrDefaultAsync(input.CardHolderDto.UAGId!.Value)
                : null;

            // When linked, a positive id that names an existing UAG is required. Linked with id 0
            // fails with "UAG id is required"; linked with id 9 and no UAG 9 fails with "Invalid
            // UAG id supplied".
            if(input.CardHolderDto.UAGLinked == true){
                if (input.CardHolderDto.UAGId > 0)
                {                    
                    if (targetUag == null) validationErrors.Add(new ValidationResult("Invalid UAG id supplied", ["uagId"]));
                }
                else
                {
                    validationErrors.Add(new ValidationResult("UAG id is required", ["uagId"]));
                }
            }
            else if(targetUag == null){
                // When not linked and the id names no UAG, the id is cleared. A valid UAG id on an
                // unlinked cardholder is kept as supplied.
                input.CardHolderDto.UAGId = null;
            }

            if (validationErrors.Count > 0)
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
        }

        /// <summary>
        /// Inserts the cardholder first to get its id. Region mapping, photo, custom data and
        /// copy-from-source steps all rely on that id.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create)]
        protected virtual async Task Create(CreateOrEditCardHolderDto input)
        {
            await ValidateCardholderInputData(input);

            var cardHolder = ObjectMapper.Map<CardHolder>(input.CardHolderDto);

            // Tenant is set only inside a tenant session, so host-level requests leave TenantId as
            // mapped from the DTO.
            if (AbpSession.TenantId != null)
            {
                cardHolder.TenantId = AbpSession.TenantId;
            }

            cardHolder.PanelUserName = TcUtility.BuildPanelUserName(cardHolder.FirstName, cardHolder.LastName);
            // Unlike Update, any non-empty password is hashed here with no length check.
            if (!string.IsNullOrEmpty(input.CardHolderDto.WebPassword))
            {
                cardHolder.WebPassword = CryptoHelper.GenerateWebPassword(input.CardHolderDto.WebPassword);
            }

            // The new id is written back to the input DTO so the audit helper and later steps see
            // the created record's id.
            _cardholderId = await _cardHolderRepository.InsertAndGetIdAsync(cardHolder);
            input.CardHolderDto.Id = _cardholderId;

            // Add system region mapping
            if (!cardHolder.RegionId.HasValue && input.CopyEntityId == 0)
            {
                cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                await _regionMapRepository.InsertAsync(new RegionMap()
                {
                    MapType = RegionMapType.Cardholder,
                    RegionId = cardHolder.RegionId.Value,
                    PrimaryId = _cardholderId,
                });
            }

            // Handle photo update
            if (!string.IsNullOrEmpty(input.CardHolderDto.Base64Image))
            {
                var photo = new PhotoDto
                {
                    Id = _cardholderId,
                    Base64Data = input.CardHolderDto.Base64Image
                };
                // Goes through the public photo method, so its region check, size limit and audit
                // event apply to the new cardholder too.
                await AddOrUpdatePhoto(photo);
            }

            // Update the custom data
            if (input.CardHolderDto.UserDefinedDataDtos != null)
            {
                // Create inserts a CustomMap row for every supplied value. Update only edits rows
                // that already exist.
                foreach (var customData in input.CardHolderDto.UserDefinedDataDtos)
                {
                    await _customMapRepository.InsertAsync(new CustomMap
                    {
                        CreationTime = DateTime.Now,
                        PrimaryId = _cardholderId,
                        ItemId = customData.Id,
                        MapType = MappingType.Cardholder,
                        Text = customData.Text,
                        Number = customData.Number,
                        DateTime1 = customData.DateTime1,
                        DateTime2 = customData.DateTime2,
                        TenantId = AbpSession.TenantId,
                        CreatorUserId = AbpSession.UserId
                    });
                }
            }

            // When copying, UAG settings, MELLALIO maps and region maps are taken from the source
            // cardholder. The source is only read, never changed.
            if (input.CopyEntityId > 0 && _cardholderId > 0)
            {
                // Copy UAG linked settings
                var srcCardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.CopyEntityId);
                // A missing source cardholder skips only the UAG copy; map copying below still
                // runs with the source id.
                if (srcCardholder != null)
                {
                    cardHolder.UAGId = srcCardholder.UAGId;
                    cardHolder.UAGLinked = srcCardholder.UAGLinked;
                }

                // Add same MELLALIO maps to the new cardholder
                var mellalioIds = await _mellalioMapRepository.GetAll()
                                                    .Where(cmap => cmap.MapType == MELLALIOMapType.Cardholder && cmap.PrimaryId == input.CopyEntityId)
                                                    .Select(cmap => cmap.MELLALIOId)
                                                    .ToListAsync();
                foreach (var mellalioId in mellalioIds)
                {
                    await _mellalioMapRepository.InsertOrUpdateAsync(new MELLALIOMap()
                    {
                        MELLALIOId = mellalioId,
                        MapType = MELLALIOMapType.Cardholder,
                        PrimaryId = _cardholderId,
                    });
                }

                // Add same region maps to the new cardholder
                var regionIds = await _regionMapRepository.GetAll()
                                                          .Where(map => map.MapType == RegionMapType.Cardholder && map.PrimaryId == input.CopyEntityId)
                                                          .Select(map => map.RegionId)
                                                          .ToListAsync();
                var input1 = new AssignRegionsDto 
                { 
                    RegionIds = regionIds, 
                    Id = _cardholderId 
                };
                // Region assignment goes through the regions app service rather than inserting
                // RegionMap rows directly.
                await _regionsAppService.AddCardholderAssignedRegions(input1);
            }
            
            //----------------------------------------------------
            // Log
            //----------------------------------------------------
            _cardHolderAuditHelper = new CardHolderAuditHelper(_localizationManager);
            _cardHolderAuditHelper.InitCardHolderAudit(input, cardHolder, (int)AbpSession.UserId!, DbActionType.Create);
            // Resets the shared id once Create finishes. Delete's completion handler treats -1 as
            // "nothing to report".
            _cardholderId = -1;
        }

        /// <summary>
        /// Deletes a cardholder 
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task Delete(EntityDto input)
        {
            // The handler runs when the current unit of work completes, after the deletions are
            // committed. It reads _cardholderId at that moment, so the service is called with the
            // id set below, and not at all while the field is -1.
            _unitOfWorkManager.Current.Completed += (async (sender, args) =>
            {
                if (_cardholderId != -1)
                    await CardHolderServiceClient.DeleteUserRequestAsync(_cardholderId);
            });

            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                // Check user has access to execute action towards the region
                await CheckAllowedRegionPermission(cardholder.RegionId);

                // Set before the deletes so the completion handler and the event below use the
                // deleted cardholder's id.
                _cardholderId = input.Id;

                await _cardHolderRepository.DeleteAsync(input.Id);

                // Credentials and the cardholder's MELLALIO maps are removed in the same unit of
                // work as the cardholder.
                await _credentialRepository.DeleteAsync(x => x.CardHolderId == input.Id);

                await _mellalioMapRepository.DeleteAsync(x => x.PrimaryId == input.Id && x.MapType == MELLALIOMapType.Cardholder);
                
                // create Common db action & post to the event bus
                await RaiseCommonDbActionEventAsync(DeviceType.Cardholder, DbActionType.Delete,
                    _cardholderId, CardHolderAuditHelper.BuildCardholderName(cardholder), cardholder.RegionId, null, _cardholderId);
            }
            else
            {
                string entityTitle = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", entityTitle, input.Id));
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<CardHolderForViewDto> GetCardHolderForView(int id)
        {
            // GetAsync throws when the id is not found instead of returning null.
            var cardHolder = await _cardHolderRepository.GetAsync(id);
            cardHolder.Credentials = await _credentialRepository.GetAllListAsync(x => x.CardHolderId == id);
            var output = ObjectMapper.Map<CardHolderForViewDto>(cardHolder);
            // Photo and notes live in separate blob rows keyed by the cardholder id, so they are
            // loaded on their own after mapping.
            output.Base64Image = await LoadBlobData(_blobDataRepository, output.Id, BlobType.Photo);
            output.Notes = await LoadBlobData(_blobDataRepository, output.Id, BlobType.Note);
            // The stored web password hash is cleared so the view DTO never carries it.
            output.WebPassword = null;

            return output;
        }

        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<CardHolderForEditDto> GetCardHolderForEdit(EntityDto input)
        {
            return await ReadCardHolderData(input.Id);
        }

        /// <summary>
        /// Returns the id after currentId in the filtered list sorted by last name then id, or 0
        /// when there is none. Example: sorted ids [4, 9, 2] with current 9 gives 2; with current
        /// 2, or an id not in the list, it gives 0.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<int> GetNextCardHolderForEdit(int currentId, GetAllWmsCommonsInput filters)
        {
            int nextId = 0;
            var filteredCardholders = await GetAllQuery(filters);
            if (await filteredCardholders.AnyAsync())
            {
                // All matching ids are loaded into memory to find the current position.
                var sortedList = await filteredCardholders.OrderBy("lastname, id asc").Select(x => x.Id).ToListAsync();

                int currentIndex = sortedList.IndexOf(currentId);
                if (currentIndex >= 0 && currentIndex < sortedList.Count - 1)
                {
                    nextId = sortedList[currentIndex + 1];
                }
            }

            return nextId;
        }

        /// <summary>
        /// Mirror of GetNextCardHolderForEdit. For sorted ids [4, 9, 2], current 9 gives 4, and
        /// current 4 or an unknown id gives 0.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders)]
        public async Task<int> GetPreviousCardHolderForEdit(int currentId, GetAllWmsCommonsInput filters)
        {
            int prevId = 0;
            var filteredCardholders = await GetAllQuery(filters);
            if (await filteredCardholders.AnyAsync())
            {
                var sortedList = await filteredCardholders.OrderBy("lastname, id asc").Select(x => x.Id).ToListAsync();

                int currentIndex = sortedList.IndexOf(currentId);
                if (currentIndex > 0)
                {
                    prevId = sortedList[currentIndex - 1];
                }
            }

            return prevId;
        }


        /// <summary>
        /// Returns 0 for both ids when no cardholder matches the filters. The same ordering as
        /// next/previous is used, so navigation stays consistent.
        /// </summary>
        public async Task<FirstLastDto> GetFirstAndLastIds(GetAllWmsCommonsInput filters)
        {
            int firstId = 0, lastId = 0;
            var filteredCardHolders = await GetAllQuery(filters);
            if (await filteredCardHolders.AnyAsync())
            {
                // Each end is a separate query over the same ordering; AnyAsync above ensures both
                // find a row.
                firstId = filteredCardHolders.OrderBy("lastname, id asc").FirstOrDefault()!.Id;
                lastId = filteredCardHolders.OrderBy("lastname, id asc").LastOrDefault()!.Id;
            }

            return new FirstLastDto() { FirstId = firstId, LastId = lastId };
        }

        /// <summary>
        /// Creates or replaces the single photo blob of a cardholder. A missing cardholder or empty
        /// data gives the same not-found error.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create, AppPermissions.Pages_CardHolders_Edit)]
        public async Task AddOrUpdatePhoto(PhotoDto input)
        {
            var blobTypeText = L(BlobType.Photo.ToString());
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null && !string.IsNullOrEmpty(input.Base64Data))
            {
                // Check user has access to execute action towards the region
                await CheckAllowedRegionPermission(cardholder.RegionId);

                var photo = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == cardholder.Id && x.BlobType == BlobType.Photo);
                var dbAction = DbActionType.Modify;
                // With no existing photo row a new one is created, and the audit event is reported
                // as Create rather than Modify.
                if (photo == null)
                {
                    photo = new BlobData() { RefId = input.Id, BlobType = BlobType.Photo, };
                    dbAction = DbActionType.Create;
                }

                // Data longer than this many base64 characters is rejected before decoding, and
                // nothing is written.
                if (input.Base64Data.Length > 13981017)
                {
                    throw new UserFriendlyException(0, L("PhotoMaxFileSizeExceeded", blobTypeText, input.Id)); ;
                }

                photo.Content = GetBase64Bytes(input.Id, input.Base64Data, BlobType.Photo);
                await _blobDataRepository.InsertOrUpdateAsync(photo);

                await RaiseCommonDbActionEventAsync(DeviceType.Cardholder, dbAction, cardholder.Id, CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s photo",
                    cardholder.RegionId, null, cardholder.Id);
            }
            else
            {
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }

        /// <summary>
        /// Creates, replaces or deletes the notes blob. Null data removes the stored notes, while
        /// non-null data is decoded and upserted.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Create, AppPermissions.Pages_CardHolders_Edit)]
        public async Task AddOrUpdateNotes(BlobDto input)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                // Check user has access to execute action towards the region
                await CheckAllowedRegionPermission(cardholder.RegionId);

                var notes = await _blobDataRepository.FirstOrDefaultAsync(x => x.RefId == cardholder.Id && x.BlobType == BlobType.Note);
                var dbAction = DbActionType.Modify;
                if (notes == null)
                {
                    notes = new BlobData() { RefId = input.Id, BlobType = BlobType.Note, };
                    dbAction = DbActionType.Create;
                }

                if (input.Base64Data != null)
                {
                    notes.Content = GetBase64Bytes(input.Id, input.Base64Data, BlobType.Photo);
                    await _blobDataRepository.InsertOrUpdateAsync(notes);
                }
                else
                {
                    // The event below is still raised with the action chosen above after a delete.
                    await _blobDataRepository.DeleteAsync(x => x.RefId == input.Id && x.BlobType == BlobType.Note);
                }

                await RaiseCommonDbActionEventAsync(DeviceType.Cardholder, dbAction, cardholder.Id, CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s notes",
                    cardholder.RegionId, null, cardholder.Id);
            }
            else
            {
                var blobTypeText = L(BlobType.Note.ToString());
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", blobTypeText, input.Id));
            }
        }

        /// <summary>
        /// Removes only the photo blob, leaving the cardholder and its notes in place.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task DeletePhoto(EntityDto input)
        {
            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardholder != null)
            {
                // Check user has access to execute action towards the region
                await CheckAllowedRegionPermission(cardholder.RegionId);

                await _blobDataRepository.DeleteAsync(x => x.RefId == input.Id && x.BlobType == BlobType.Photo);

                await RaiseCommonDbActionEventAsync(DeviceType.Cardholder, DbActionType.Delete, input.Id, CardHolderAuditHelper.BuildCardholderName(cardholder) + "'s photo",
                    cardholder.RegionId, null, input.Id);
            }
            else
            {
                string entityTitle = L("CardHolder");
                throw new UserFriendlyException(0, L("RecordNotFoundMessage", entityTitle, input.Id));
            }
        }

        /// <summary>
        /// Updates stored custom values that match the cardholder, the cardholder map type and the
        /// item id. Values with no stored row are skipped, not inserted.
        /// </summary>
        private async Task UpdateCustomData(CardHolder cardholder, IList<UserDefinedDataDto> userDefinedDataDtos)
        {
            foreach (var customData in userDefinedDataDtos)
            {
                var customDataToEdit = await _customMapRepository.FirstOrDefaultAsync(x => x.PrimaryId == cardholder.Id && x.MapType == MappingType.Cardholder && x.ItemId == customData.Id);

                if (customDataToEdit != null)
                {
                    // Maps onto the tracked row, then upserts it so the edited values are saved.
                    ObjectMapper.Map(customData, customDataToEdit);
                    await _customMapRepository.InsertOrUpdateAsync(customDataToEdit);
                }
            }
        }

        /// <summary>
        /// Builds the edit DTO with one entry per defined custom field, filled with the
        /// cardholder's stored values where a row exists.
        /// </summary>
        private async Task<CardHolderForEditDto> ReadCardHolderData(int id)
        {
            var cardholder = await _cardHolderRepository.GetAsync(id);
            cardholder.Credentials = await _credentialRepository.GetAllListAsync(x => x.CardHolderId == id);
            var output = ObjectMapper.Map<CardHolderForEditDto>(cardholder);

            try
            {
                // Every custom field definition is listed, so the edit form shows fields the
                // cardholder has no value for yet.
                var userDefinedDatas = await _userDefinedDataRepository.GetAllListAsync();
                output.UserDefinedDataDtos = ObjectMapper.Map<IList<UserDefinedDataDto>>((userDefinedDatas));
                foreach (var userData in output.UserDefinedDataDtos)
                {
                    var customDatas = await _customMapRepository.FirstOrDefaultAsync(x => x.PrimaryId == cardholder.Id && x.MapType == MappingType.Cardholder && x.ItemId == userData.Id);

                    if (customDatas != null)
                    {
                        userData.Text = customDatas.Text;
                        userData.Number = customDatas.Number;
                        userData.DateTime1 = customDatas.DateTime1;
                        userData.DateTime2 = customDatas.DateTime2;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while building custom fields is logged, and the DTO is returned
                // without complete custom data rather than failing the whole read.
                Logger.Error("Error setting up custom fields ", ex);
            }

            return output;
        }

        #region UAG

        /// <summary>
        /// Creates a UAG through the UAG app service, then maps each id returned by the list
        /// service to it. A non-positive id throws error code 10.
        /// </summary>
        public async Task<int> CreateUAG(CreateOrEditUAGDto input)
        {
            // Add new UAG
            var retUAG = await _wmsUAGsAppService.CreateOrEdit(input);
            // Value throws if CreateOrEdit returns no id.
            int uagId = retUAG.Value;

            // Add MELLALIO maps
            if (uagId > 0)
            {
                // The MELLALIO ids come from the list service's current selection, not from the
                // input DTO.
                var mellalioIds = await _listAppService.GetSelectedList();
                foreach (var mellalioId in mellalioIds)
                {
                    _logger.LogInformation("Add MELLALIO {id} into UAG {cid}", mellalioId, uagId);
                    await _mellalioMapRepository.InsertOrUpdateAsync(new MELLALIOMap()
                    {
                        MELLALIOId = mellalioId,
                        MapType = MELLALIOMapType.UAG,
                        PrimaryId = uagId,
                    });
                }

                return uagId;
            }

            throw new UserFriendlyException(10, L("InvalidParameter")); ;
        }

        #endregion        
    }
}
