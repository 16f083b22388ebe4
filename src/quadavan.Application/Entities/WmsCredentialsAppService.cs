/*
 * Manages access credentials: creating them singly or in bulk, editing, assigning them to
 * cardholders, deleting, listing and handling per-controller PIN codes. Write paths validate the
 * input against the card technology, derive the raw card data and flag bits, persist through ABP
 * repositories, raise operator DB events and send configure or delete messages to panels through
 * PanelCommsServiceClient. Instance fields such as _credentialId, _pinCodeUpdateControllerId,
 * _deleteUserUids and _updatePinCodeList carry results from the work steps to handlers on the
 * current unit of work's Completed event, so those handlers are attached before the work that sets
 * the fields. PIN codes are stored encrypted on UserNumber rows, one per credential and
 * controller, after a duplicate check across the target controllers. Listing methods combine the
 * user's stored report filter with sorting and paging, and decrypt the card number of each
 * returned row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Authorization;
using Abp.Linq.Extensions;
using Abp.UI;
using Abp.Runtime.Validation;
using Abp.Collections.Extensions;
using Abp.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Services;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using quadavan.Core.Shared.Enums;
using NUglify.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Credentials)]
    public partial class WmsCredentialsAppService : quadavanCommonListAppServiceBase, IWmsCredentialsAppService
    {
        private readonly IRepository<WmsCredential> _credentialRepository;
        private readonly IRepository<CredentialGroup> _credGroupRepository;
        private readonly IRepository<UserNumber> _userNumberRepository;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        /// <summary>
        /// Controller access groups; GetAccessControllers joins this with _mellalioMapRepository to
        /// turn a cardholder or UAG link into a list of controller ids.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IRepository<MELLALIOMap> _mellalioMapRepository;

        // Fields
        private int _credentialId = -1;
        /// <summary>
        /// Controller whose PIN was changed by UpdateControllerPinCode; -1 means none, and its
        /// Completed handler only sends a panel update when both this field and _credentialId are
        /// set.
        /// </summary>
        private int _pinCodeUpdateControllerId = -1;
        /// <summary>
        /// Built once per service instance; Update initialises it with the before-change state, and
        /// CreateOrEdit and AssignCardHolder send its audit log.
        /// </summary>
        private CredentialAuditHelper _credentialAuditHelper;
        /// <summary>
        /// Panel user UIDs queued by HandleCredentialGroupChanged when a group change drops
        /// controllers; CreateOrEdit sends a delete for each one after the credential is
        /// reconfigured.
        /// </summary>
        private List<string> _deleteUserUids;
        /// <summary>
        /// Controllers chosen by the all-controllers branch of UpdateCredentialPinCode, read later
        /// by its Completed handler to push the new PIN to each panel.
        /// </summary>
        private List<UpdatePinData> _updatePinCodeList;
        public WmsCredentialsAppService(
            IRepository<WmsCredential> credentialRepository,
            IRepository<CredentialGroup> credTypeRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IRepository<UserNumber> userNumberRepository,
            IRepository<CardHolder> cardHolderRepository,
            IRepository<ControllerAccessGroup> mellalioRepository,
            IRepository<MELLALIOMap> mellalioMapRepository,
            IRepository<RegionMap> regionMapRepository,
            ILocalizationManager localizationManager,
            IServicePermissionManager servicePermissionManager,
            IServiceResourceManager serviceResourceManager) :
    base(listAppService, customMapRepository)
        {
            // Some of these assignments target fields declared on the base class, which its shared
            // list and device-name helpers use.
            _credentialRepository = credentialRepository;
            _serviceResourceManager = serviceResourceManager;
            _credGroupRepository = credTypeRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _deviceConfigRepository = deviceConfigRepository;
            _deviceRepository = deviceRepository;
            _userNumberRepository = userNumberRepository;
            _cardHolderRepository = cardHolderRepository;
            _mellalioRepository = mellalioRepository;
            _regionMapRepository = regionMapRepository;
            _mellalioMapRepository = mellalioMapRepository;
            _servicePermissionManager = servicePermissionManager;
            _credentialAuditHelper = new CredentialAuditHelper(localizationManager);
        }
        /// <summary>
        /// Sends one Delete config request per panel user UID; a null list is a no-op, which
        /// AssignCardHolder relies on when the credential had no cardholder before.
        /// </summary>
        private async Task UserDeleteHelper(IList<string> userUids)
        {
            if (userUids != null)
            {
                foreach (var userUid in userUids)
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        DeviceUid = userUid,
                        ConfigCommand = ConfigCommand.Delete
                    });
                }
            }
        }
        /// <summary>
        /// Applies PIN changes staged in CustomMap rows of type ModifyingPinList for this
        /// credential and the current user, where Number holds the controller id and Text holds a
        /// hex-encoded encrypted PIN, or is empty to clear it. All non-empty PINs are checked for
        /// duplicates before any is stored, so a clash on one controller aborts the whole batch.
        /// The staged rows are deleted only after every PIN has been stored.
        /// </summary>
        public async Task ProcessModifyingPinList(int credentialId)
        {
            // Update passes _credentialId, which is still -1 when no credential was resolved, so
            // non-positive ids end the call here.
            if (credentialId <= 0)
            {
                return;
            }
            var userId = (int)GetCurrentUser().Id;
            var pinList = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.ModifyingPinList && x.ItemId == credentialId && x.PrimaryId == userId)
                .ToListAsync();
            if (pinList.Any())
            {
                IEnumerable<CheckCredentialPinCodeDto> inputArgs = pinList
                    .Where(x => !string.IsNullOrEmpty(x.Text))
                    .Select(item => new CheckCredentialPinCodeDto()
                    {
                        Id = credentialId,
                        // Each controller must validate pin-code separately
                        ControllerIds = [item.Number.Value],
                        PinCode = CryptoPrivate.DecryptCredential(ByteArrayUtils.ConvertHexStringToByteArray(item.Text)),
                    });
                // A separate check per controller keeps each PIN's duplicate test limited to its
                // own controller.
                foreach (var arg in inputArgs)
                {
                    await CheckForDuplicatePin(arg);
                }

                foreach (var item in pinList)
                {
                    var input = new ControllerPinCodeDto
                    {
                        ControllerId = item.Number.Value,
                        Id = credentialId,
                        PinCode = string.IsNullOrEmpty(item.Text) ? null : CryptoPrivate.DecryptCredential(ByteArrayUtils.ConvertHexStringToByteArray(item.Text))
                    };
                    // The staged hex text is passed as the stored encrypted PIN, and the decrypted
                    // value is used only to derive the duress codes; an empty Text stores an empty
                    // PIN with duress codes derived from null.
                    await StoreControllerPinCode(input, item.Text);
                }
                await _customMapRepository.DeleteAsync(x => x.MapType == MappingType.ModifyingPinList && x.ItemId == credentialId && x.PrimaryId == userId);
            }
        }
        /// <summary>
        /// Creates when input.Id is missing or not positive and updates otherwise, then saves and
        /// configures the credential on its panels and sends any user deletions queued by a group
        /// change. Returns input.Id, which Create fills with the new key.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditCredentialDto input)
        {
            // Registered before any work so the audit log is sent only after the unit of work
            // completes, and only when Create or Update set _credentialId.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_credentialId != -1 && _credentialAuditHelper != null)
                    await _credentialAuditHelper.SendAuditLog();
            };

            // Parameters from client will be {} empty object whenever
            // cardholder is not selected.  This is a result of using AngularMaterial.
            if (input.CardHolderId == 0)
            {
                // CardHolderId is nullable, so default turns the 0 sent for "no cardholder" into
                // null, and later HasValue checks treat it as unassigned.
                input.CardHolderId = default;
            }

            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            // Config credential on panel if any
            if (_credentialId != -1)
            {
                // Saves first so ConfigCredentialsOnPanels works from the stored credential,
                // including the key of a just-inserted row.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await ConfigCredentialsOnPanels(_credentialId);
            }
            // Config panels if any of the users
            // needed to be removed incase of credential
            // update
            if (_deleteUserUids != null)
            {
                // Runs after ConfigCredentialsOnPanels, so panel users on controllers outside the
                // new credential group are removed only once the new configuration has been sent.
                await UserDeleteHelper(_deleteUserUids);
            }
            return input.Id.Value;
        }
        /// <summary>
        /// Assigns, reassigns or unassigns (CardHolderId 0 or null) a cardholder, checking region
        /// permission for both the new and the old cardholder. Panel users tied to the old
        /// cardholder's controllers are deleted, except on controllers the new cardholder also
        /// reaches, because those are rewritten by ConfigCredentialsOnPanels.
        /// </summary>
        public async Task AssignCardHolder(CredentialAssignDto input)
        {
            var credential = await _credentialRepository.GetAsync(input.CredentialId);
            if (credential == null)
                throw new UserFriendlyException((int)ResponseCodes.NotExists, L("RecordNotExists"));

            // Assign 0 to Cardholder means unassignment
            if (input.CardHolderId == 0)
            {
                input.CardHolderId = default;
            }
            if (input.CardHolderId != default)
            {
                await CheckCardholderPermission(input.CardHolderId!.Value);
            }
            await CheckCardholderPermission(credential.CardHolderId);
            // Remove users from old cardholder controllers
            var oldUserUids = credential.CardHolderId != null ? await GetUserUids(input.CredentialId) : null;
            if (oldUserUids != null && credential.CardHolderId != null && input.CardHolderId != null)
            {
                var newCardholderControllers = await GetAccessControllers(input.CredentialId, input.CardHolderId!.Value);
                if (newCardholderControllers != null)
                {
                    // For example, old users on controllers 3 and 5 with the new cardholder
                    // reaching 5 and 7: only the UID on controller 3 stays in the list to be
                    // deleted.
                    oldUserUids.RemoveAll((uid)
                        =>
                        {
                            return newCardholderControllers.Contains(UidHelper.GetControllerId(uid));
                        });
                }
            }
            var logMessage = "";
            // On a switch between two different cardholders, an "unassigned" event is raised for
            // the old one first, then the "assigned" event below for the new one.
            if (credential.CardHolderId != null && input.CardHolderId != null && credential.CardHolderId != input.CardHolderId)
            {
                var oldCardholder = await _cardHolderRepository.FirstOrDefaultAsync(credential.CardHolderId.Value);
                logMessage = GetCredentialDescription(credential, oldCardholder);
                await RaiseCredentialDbActionEventAsync(DeviceType.Credential, DbActionType.Modified, credential.Id, logMessage + " unassigned", credential.CardHolderId);
            }
            // Uses the new cardholder for the message, or the old one when unassigning, so the
            // "unassigned" text still names who lost the credential.
            var cardholder = input.CardHolderId != null
                  ? await _cardHolderRepository.FirstOrDefaultAsync(input.CardHolderId!.Value)
                  : credential.CardHolderId != null ? await _cardHolderRepository.FirstOrDefaultAsync(credential.CardHolderId.Value) : null;
            logMessage = GetCredentialDescription(credential, cardholder);
            credential.CardHolderId = input.CardHolderId;
            await RaiseCredentialDbActionEventAsync(DeviceType.Credential, DbActionType.Modified, credential.Id, logMessage + (input.CardHolderId != null ? " assigned" : " unassigned"), credential.CardHolderId);
            if (input.CardHolderId != null)
            {
                // Saved before panel configuration so ConfigCredentialsOnPanels sees the new
                // CardHolderId; the deletions run afterwards.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await ConfigCredentialsOnPanels(input.CredentialId);
                await UserDeleteHelper(oldUserUids);
            }
            else
            {
                // On unassignment no configuration is pushed; every UID collected from the old
                // assignment is deleted.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await UserDeleteHelper(oldUserUids);
            }
            if (_credentialAuditHelper != null)
                await _credentialAuditHelper.SendAuditLog();
        }
        /// <summary>
        /// Builds one panel user UID per UserNumber row of the credential, from the controller id
        /// and that controller's user number.
        /// </summary>
        private async Task<List<string>> GetUserUids(int credentialId)
        {
            var controllerList = await _userNumberRepository.GetAll()
                .Where(x => x.CredentialId == credentialId)
                .ToListAsync();
            var uids = new List<string>();
            foreach (var dev in controllerList)
            {
                var uid = UidHelper.BuildDeviceUid(DeviceType.User, dev.ControllerId, dev.UserNo);
                uids.Add(uid);
            }
            return uids;
        }
        private async Task DeleteUsers(CredentialAssignDto input)
        {
            var uids = await GetUserUids(input.CredentialId);
            await UserDeleteHelper(uids);
        }
        /// <summary>
        /// Rebuilds Flags from scratch on every call: bits 0-2 come from UserCredType, each true
        /// option sets its bit, and false or null options leave it clear. For example, UserCredType
        /// 2 with Trace and HSU true gives 2 | 0x08 | 0x80 = 0x8A. The card number is re-encrypted
        /// only when CardNo is positive; otherwise the existing CardNumber is kept.
        /// </summary>
        private void ConvertCardNoAndFlags(CreateOrEditCredentialDto input, WmsCredential output)
        {
            /*
              | Memo                                              | Bit  | Property!!    |  
              |---------------------------------------------------|:-----|--------------:|
              | Card Flags - Access Type (Vip, Priveleged, Hsu)   |  0-2 |    UserCredType |  
              | Card Flags -  Card Audit operation enabled        |  3   |              | 
              | Card Flags -  Card Only People Counting Mode      |  4   |              | 
              | Card Flags - privileged user access               |  5   |              | 
              | Card Flags - long access time                     |  6   |              | 
              | Card Flags - has high security user               |  7   |              | 
              | Access options  Default                           |  16  |              | 
            */
            var cardFlags = (int)input.UserCredType & 0x07; // Maintain the previous card user types VIP/PL/HSU
            if (input.Trace.HasValue)
            {
                cardFlags = input.Trace.Value ? cardFlags | 0x08 : cardFlags;
            }
            if (input.CardOnly.HasValue)
            {
                cardFlags = input.CardOnly.Value ? cardFlags | 0x10 : cardFlags;
            }
            if (input.Privileged.HasValue)
            {
                cardFlags = input.Privileged.Value ? cardFlags | 0x20 : cardFlags;
            }
            if (input.LongAccess.HasValue)
            {
                cardFlags = input.LongAccess.Value ? cardFlags | 0x40 : cardFlags;
            }
            if (input.HSU.HasValue)
            {
                cardFlags = input.HSU.Value ? cardFlags | 0x80 : cardFlags;
            }
            if (input.Default.HasValue)
            {
                cardFlags = input.Default.Value ? cardFlags | 0x10000 : cardFlags;
            }
            output.Flags = cardFlags;
            if (input.CardNo > 0)
                output.CardNumber = CryptoPrivate.Encrypt(input.CardNo!.ToString());
        }

        /// <summary>
        /// Derives status from the dates unless it is Terminated or Disabled, which are kept as
        /// set. An EndDate at or before now gives Terminated, a future StartDate gives Suspended,
        /// and a Suspended credential inside its window becomes Active. For example, Suspended with
        /// StartDate yesterday and no EndDate becomes Active, while Active with EndDate an hour ago
        /// becomes Terminated.
        /// </summary>
        private void UpdateCredentialStatus(WmsCredential credential)
        {
            // terminated / disabled
            if (credential.Status == CredentialStatus.Terminated || credential.Status == CredentialStatus.Disabled)
            {
                return;
            }
            // Based on start date we cannot assign credential terminated state
            var now = DateTime.UtcNow;
            // Both comparisons use DateTime.UtcNow, so they rely on the dates already being UTC,
            // as ValidateCredentialInputData converts them.
            if (credential.EndDate != null && credential.EndDate <= now)
            {
                credential.Status = CredentialStatus.Terminated;
                return;
            }
            if (credential.StartDate != null && credential.StartDate > now)
            {
                credential.Status = CredentialStatus.Suspended;
                return;
            }
            // At this point only active or suspended states is allowed
            if (credential.Status == CredentialStatus.Suspended && (credential.StartDate == null || credential.StartDate <= now) && (credential.EndDate == null || credential.EndDate > now))
                credential.Status = CredentialStatus.Active;

        }
        /// <summary>
        /// Validation runs before mapping because it writes the computed RawData and SiteCode back
        /// into input, which the mapped entity then carries.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Credentials_Create)]
        private async Task Create(CreateOrEditCredentialDto input)
        {
            await ValidateCredentialInputData(input);
            var credential = ObjectMapper.Map<WmsCredential>(input);
            if (AbpSession.TenantId != null)
            {
                credential.TenantId = AbpSession.TenantId;
            }
            UpdateCredentialStatus(credential);
            ConvertCardNoAndFlags(input, credential);
            if (await ValidateCard(credential))
            {
                if (credential.CardHolderId.HasValue)
                {
                    await CheckCardholderPermission(credential.CardHolderId);
                }

                // The insert returns the key, which is stored in _credentialId so CreateOrEdit
                // configures panels, and in input.Id for the caller and BulkCreate.
                _credentialId = await _credentialRepository.InsertAndGetIdAsync(credential);
                input.Id = _credentialId;
                // The default name needs the new id, so it is set after the insert, for example
                // "Credential 42" with the localized word.
                if (string.IsNullOrWhiteSpace(input.Name))
                    credential.Name = $"{L("Credential")} {_credentialId}";
                // Store the pin code
                if (!string.IsNullOrEmpty(input.PinCode))
                {
                    // PINs are stored per controller only when a cardholder gives access to
                    // controllers; otherwise the supplied PIN is not stored.
                    if (credential.CardHolderId.HasValue)
                    {
                        var controllers = await GetAccessControllers(_credentialId);
                        if (controllers != null && controllers.Any())
                        {
                            var inputArgs = controllers.Select((controllerId) =>
                                    new CheckCredentialPinCodeDto()
                                    {
                                        Id = _credentialId,
                                        // Each controller must validate pin-code separately
                                        ControllerIds = [controllerId],
                                        PinCode = input.PinCode,
                                    }
                                );
                            // Every controller is checked before any PIN row is written, so a
                            // duplicate on one controller leaves none stored.
                            foreach (var arg in inputArgs)
                            {
                                await CheckForDuplicatePin(arg);
                            }
                            // Encrypted once and reused as the stored value for every controller.
                            var encryptedPin = CryptoPrivate.EncryptCredential(input.PinCode);
                            foreach (var controllerId in controllers)
                            {
                                var dto = new ControllerPinCodeDto
                                {
                                    ControllerId = controllerId,
                                    Id = _credentialId,
                                    PinCode = input.PinCode
                                };
                                await StoreControllerPinCode(dto, encryptedPin);
                            }
                        }
                    }
                }
                var cardholder = credential.CardHolderId != null ? await _cardHolderRepository.FirstOrDefaultAsync(credential.CardHolderId.Value) : null;
                var logMessage = GetCredentialDescription(credential, cardholder);
                await RaiseCredentialDbActionEventAsync(DeviceType.Credential, DbActionType.Added, input.Id!.Value,
                                                    logMessage, credential.CardHolderId);
            }
        }
        /// <summary>
        /// Reuses the same input for each credential: the card number is raised by one after each
        /// insert, and Id is reset so the next Create inserts again. For example, CardNo 1000 and
        /// quantity 3 give cards 1000, 1001 and 1002. A null BulkQuantity creates one credential,
        /// and zero or a negative quantity creates none.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Credentials_Create)]
        public async Task BulkCreate(CreateOrEditCredentialDto input)
        {
            var quantity = input.BulkQuantity ?? 1;
            for (int x = 0; x < quantity; x++)
            {
                await Create(input);
                input.CardNo = input.CardNo == null ? null : input.CardNo + 1;
                // Create sets input.Id to the inserted key; clearing it keeps the next pass from
                // reusing that value.
                input.Id = null;
            }
        }
        ///<summary>
        /// Send a DB event so the client will be notified of a change
        /// in the configured entity.
        /// </summary>
        private async Task<bool> RaiseCredentialDbActionEventAsync(DeviceType deviceType,
                                        DbActionType dbActionType,
                                        int id,
                                        string name,
                                        int? cardholderId)
        {
            // The UID combines the cardholder id, or 0 when there is none, with the credential id;
            // the description text travels in ParentUid.
            var uid = cardholderId != null ? UidHelper.BuildDeviceUid(deviceType, cardholderId.Value, id) : UidHelper.BuildDeviceUid(deviceType, 0, id);

            var data = new EventInfoData();
            var info = new EventCosInfo
            {
                DeviceUid = uid,
                ParentUid = name,
                RegionId = null,
                OperatorId = AbpSession.UserId,
                TenantId = AbpSession.TenantId,
                EventCode = EventCode.OperatorDbEvent,
                EventInfoData = data
            };
            return await EventServiceClient.RaiseOperatorDbEventAsync(info);

        }
        /// <summary>
        /// Validate cardnumber against existing raw cards and confirm
        /// duplicate raw cards does not exist
        /// </summary>
        private async Task<bool> ValidateCard(WmsCredential credential)
        {
            // Check for duplicate card
            if (!TcUtility.IsNullCardData(credential.RawData))
            {
                // Matches other credentials with the same RawData: for a new credential (Id 0) any
                // row matches, and for an existing one every row except itself. The method returns
                // true or throws, so callers' false branches are not reached.
                if (await _credentialRepository.FirstOrDefaultAsync(x => x.RawData == credential.RawData && (credential.Id > 0 && x.Id != credential.Id || credential.Id == 0)) is not null)
                {
                    throw new UserFriendlyException((int)ResponseCodes.Duplication, L("DuplicateRawCard"));
                }
            }
            return true;
        }
        /// <summary>
        /// Cardholder changes are rejected here and must go through AssignCardHolder. The audit
        /// helper and the group-change check read the entity before ObjectMapper.Map overwrites it,
        /// so those steps stay ahead of the mapping.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Edit)]
        private async Task Update(CreateOrEditCredentialDto input)
        {
            var credential = await _credentialRepository.FirstOrDefaultAsync(input.Id!.Value);
            if (credential != null)
            {

                await ValidateCredentialInputData(input);
                // Prohibit id manipulation
                if (input.CardHolderId != credential.CardHolderId)
                {
                    throw new UserFriendlyException((int)ResponseCodes.NotAcceptable, L("InvalidParameter"));
                }
                var cardholder = credential.CardHolderId != null ? await _cardHolderRepository.GetAsync(credential.CardHolderId.Value) : null;

                // cardholder can be null to access credentialGrp anyway
                if (cardholder is not null)
                {
                    // A credential with no cardholder skips the region check.
                    await CheckAllowedRegionPermission(cardholder.RegionId);
                }
                _credentialAuditHelper.InitCredentialAudit(input, credential, cardholder, (int)AbpSession.UserId!.Value, DbActionType.Modified);
                _credentialAuditHelper.BeginChangeLog(input, credential);
                // Compared before mapping, while credential still holds the old group id.
                if (credential.CredentialGroupId != input.CredentialGroupId)
                    await HandleCredentialGroupChanged(credential.Id, input.CredentialGroupId);
                ObjectMapper.Map(input, credential);
                // Clears a soft-delete mark, so editing a deleted credential restores it.
                credential.IsDeleted = false;
                UpdateCredentialStatus(credential);
                ConvertCardNoAndFlags(input, credential);
                if (await ValidateCard(credential))
                {
                    _credentialId = credential.Id;
                }
                // Runs after _credentialId is set so the staged PIN changes go to this credential.
                await ProcessModifyingPinList(_credentialId);
            }
            else
            {
                var entity = L("Credential");
                throw new UserFriendlyException((int)ResponseCodes.NotFound, L("RecordNotFoundMessage", entity, input.Id.ToString()!));
            }
        }
        /// <summary>
        /// Normalises both dates to UTC in place. An Unspecified kind is taken to be UTC already
        /// and only relabelled, so 10:00 stays 10:00, while a Local value is converted.
        /// </summary>
        private void ConvertCredentialDatetimeToUtc(ICredentialDto input)
        {
            if (input.StartDate != null)
            {
                input.StartDate = input.StartDate.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(input.StartDate.Value, DateTimeKind.Utc) : input.StartDate.Value.ToUniversalTime();
            }
            if (input.EndDate != null)
            {
                input.EndDate = input.EndDate.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(input.EndDate.Value, DateTimeKind.Utc) : input.EndDate.Value.ToUniversalTime();
            }
        }
        /// <summary>
        /// Collects every problem into one AbpValidationException instead of stopping at the first.
        /// The credential group's Technology picks the branch: raw-data groups require RawData,
        /// custom groups clear it, and every other technology needs a site code and card number
        /// within the service-reported ranges, from which RawData is calculated. Dates are
        /// converted to UTC only when validation passes.
        /// </summary>
        private async Task ValidateCredentialInputData(CreateOrEditCredentialDto input)
        {
            var validationErrors = new List<ValidationResult>();
            if (!Enum.IsDefined(typeof(UserCredentialType), input.UserCredType))
            {
                validationErrors.Add(new ValidationResult("Invalid user type", ["userCredType"]));
            }
            if (!Enum.IsDefined(typeof(CredentialStatus), input.Status))
            {
                validationErrors.Add(new ValidationResult("Invalid credential status", ["status"]));
            }
            // Check credential info
            var credGroup = await _credGroupRepository.FirstOrDefaultAsync(input.CredentialGroupId);
            if (credGroup == null)
            {
                validationErrors.Add(new ValidationResult("Invalid credential group id supplied", ["credentialGroupId"]));
            }
            else if (credGroup.Technology == (int)CardTechnology.RawData)
            {
                if (input.RawData.IsNullOrEmpty())
                {
                    validationErrors.Add(new ValidationResult("Raw card data is required", ["rawData"]));
                }
                else
                {
                    // The pattern is not anchored, so input passes when it contains at least seven
                    // dot-separated digit runs anywhere, such as "1.2.3.4.5.6.7".
                    var regexItem = new Regex(@"\d+\.\d+\.\d+\.\d+\.\d+\.\d+\.\d+(\.\d+)*");
                    if (!regexItem.IsMatch(input.RawData))
                    {
                        validationErrors.Add(new ValidationResult("Raw card data is invalid", ["rawData"]));
                    }
                }
            }
            else if (credGroup.Technology == (int)CardTechnology.CUSTOM)
            {
                // Empty for now
                input.RawData = null;
            }
            else
            {
                // The input's site code takes precedence over the group's, so the group's value is
                // only a fallback.
                var siteCode = input.SiteCode ?? credGroup.SiteCode ?? default(ulong?);
                if (siteCode == null)
                {
                    validationErrors.Add(new ValidationResult("Site code is required", ["siteCode"]));
                }
                if (input.CardNo == null)
                {
                    validationErrors.Add(new ValidationResult("Card number is required", ["cardNo"]));
                }
                var jsonSupport = await DataServiceClient.GetCardFormatSupport(credGroup.Technology);
                if (!string.IsNullOrEmpty(jsonSupport))
                {
                    var support = JsonSerializer.Deserialize<SupportFormat>(jsonSupport);
                    // With a null site code or card number these lifted comparisons are false, so
                    // no range error is added beyond the "required" errors above.
                    if (siteCode < support.SiteCodeMin || siteCode > support.SiteCodeMax)
                    {
                        validationErrors.Add(new ValidationResult($"Site code is invalid. Allowed range: [{support.SiteCodeMin} - {support.SiteCodeMax}]", ["siteCode"]));
                    }
                    if (input.CardNo < support.CardMin || input.CardNo > support.CardMax)
                    {
                        validationErrors.Add(new ValidationResult($"Card number is invalid. Allowed range: [{support.CardMin} - {support.CardMax}]", ["cardNo"]));
                    }
                    // Raw data is computed only when no error has been recorded so far, so
                    // GetCardData always receives a site code and card number.
                    if (validationErrors.IsNullOrEmpty())
                    {
                        GetCardDataDto cardInput = new()
                        {
                            CardNumber = input.CardNo.Value,
                            SiteCode = siteCode.Value,
                            Technology = credGroup!.Technology,
                        };
                        var cardData = await GetCardData(cardInput);
                        input.RawData = cardData.RawData;
                        // Written back so the mapped entity stores the site code that was actually
                        // used, including one taken from the group.
                        input.SiteCode = siteCode.Value;
                    }
                }
                else
                {
                    // An empty format description from DataServiceClient is treated as an
                    // unsupported technology.
                    validationErrors.Add(new ValidationResult($"Unsupported card format: {credGroup.Technology}"));
                }
            }
            // return
            if (validationErrors.Count > 0)
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            ConvertCredentialDatetimeToUtc(input);
        }
        /// <summary>
        /// We need to handle credential grp changed
        /// 1) scenario cardholder controllers are equal to previous cardholder controllers
        ///     a) should not have any changes in this scenario
        /// 2) scenario new cardholder controllers are not equal to previous cardholder controllers
        ///     a) we need to remove from either old controller (and newly assigned during this 
        ///        update if exist) 
        /// </summary>
        private async Task HandleCredentialGroupChanged(int credentialId, int newCredentialGroupId)
        {
            var prevControllerList = await _userNumberRepository.GetAll().Where(x => x.CredentialId == credentialId).ToListAsync();
            // Controllers of a credential group are CustomMap rows of type CredentialGroup, with
            // the group in ItemId and the controller in PrimaryId.
            var newControllerIds = await _customMapRepository.GetAll().Where(x => x.MapType == MappingType.CredentialGroup && x.ItemId == newCredentialGroupId).Select(x => x.PrimaryId).ToListAsync();
            // Delete any absent controllers
            foreach (var userNumber in prevControllerList)
            {
                // For example, users on controllers 3 and 5 with a new group covering 5 and 7
                // queue only the user on controller 3 for deletion.
                if (!newControllerIds.Contains(userNumber.ControllerId))
                {
                    _deleteUserUids ??= [];
                    _deleteUserUids.Add(UidHelper.BuildDeviceUid(DeviceType.User, userNumber.ControllerId, userNumber.UserNo));
                }
            }
        }
        /// <summary>
        /// The panel delete is sent from the Completed handler, so it runs only after the unit of
        /// work completes. _credentialId stays -1 when the credential is missing, so nothing is
        /// sent in that case.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task Delete(EntityDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_credentialId != -1)
                {
                    var request = new SendConfigMsg
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, _credentialId),
                        ConfigCommand = ConfigCommand.Delete
                    };
                    await PanelCommsServiceClient.SendConfigRequestAsync(request);
                }
            };
            var credential = await _credentialRepository.FirstOrDefaultAsync(input.Id);
            if (credential != null)
            {
                var cardholder = credential.CardHolderId != null ? await _cardHolderRepository.GetAsync(credential.CardHolderId.Value) : null;
                if (cardholder is not null)
                {
                    await CheckAllowedRegionPermission(cardholder.RegionId);
                }
                var description = GetCredentialDescription(credential, cardholder);

                _credentialId = credential.Id;
                await _credentialRepository.DeleteAsync(input.Id);
                await RaiseDbActionEventAsync(DeviceType.Credential, DbActionType.Deleted, input.Id, description, null);
            }
            else
            {
                var entity = L("Credential");
                throw new UserFriendlyException((int)ResponseCodes.NotFound, L("RecordNotFoundMessage", entity, input.Id.ToString()!));
            }

        }
        /// <summary>
        /// Delegates the technology, site code, card number and offset to
        /// CardFormatHelper.CalcRawCardData and wraps the result.
        /// </summary>
        public async Task<CardDataDto> GetCardData(GetCardDataDto input)
        {
            var rawData = await CardFormatHelper.CalcRawCardData(new CardInfo
            {
                Technology = input.Technology,
                SiteCode = input.SiteCode,
                CardNumber = input.CardNumber,
                CardOffset = input.CardOffset,
            });
            return new CardDataDto { RawData = rawData };
        }
        /// <summary>
        /// Null means no cardholder, and then no region check applies.
        /// </summary>
        private async Task CheckCardholderPermission(int? cardholderId)
        {
            if (cardholderId != null)
            {
                var cardHolder = await _cardHolderRepository.GetAsync(cardholderId.Value);
                await CheckAllowedRegionPermission(cardHolder.RegionId);
            }
        }
        /// <summary>
        /// Maps the entity back to the edit DTO, normalises the dates, and has
        /// CardHolderAuditHelper.ConvertCredentialFlags expand Flags into the separate options.
        /// </summary>
        public async Task<CreateOrEditCredentialDto> GetCredentialForEdit(EntityDto input)
        {
            var credential = await _credentialRepository.FirstOrDefaultAsync(input.Id);
            if (credential != null)
            {

                await CheckCardholderPermission(credential.CardHolderId);
                var output = ObjectMapper.Map<CreateOrEditCredentialDto>(credential);
                ConvertCredentialDatetimeToUtc(output);
                CardHolderAuditHelper.ConvertCredentialFlags(credential, output);
                return output;
            }
            else
            {
                var entity = L("Credential");
                throw new UserFriendlyException((int)ResponseCodes.NotFound, L("RecordNotFoundMessage", entity, input.Id.ToString()));
            }

        }
        public async Task<CredentialForViewDto> GetCredentialForView(int id)
        {
            var credential = await _credentialRepository.GetAsync(id);
            await CheckCardholderPermission(credential.CardHolderId);
            return ObjectMapper.Map<CredentialForViewDto>(credential);
        }
        /// <summary>
        /// Lists built-in formats except CUSTOM, then adds each BitFormat device as a custom
        /// format. For these the device Address serves as the technology value, the JSON in
        /// Identity supplies the bit length and maximums, the minimums are fixed at 0, and the
        /// device Id is included so the client can tell custom entries apart.
        /// </summary>
        public async Task<SupportCardFormatsDto> GetSupportCardFormats()
        {
            var supportFormats = _serviceResourceManager.GetSupportCardFormats();
            var result = new SupportCardFormatsDto() { SupportFormats = new List<SupportFormatDto>() };
            foreach (var support in supportFormats)
            {
                if ((CardTechnology)support.Technology == CardTechnology.CUSTOM)
                    continue;
                result.SupportFormats.Add(new SupportFormatDto()
                {
                    Technology = support.Technology,
                    ResourceText = support.ResourceText,
                    Bits = support.Bits,
                    SiteCodeMin = support.SiteCodeMin,
                    SiteCodeMax = support.SiteCodeMax,
                    CardMin = support.CardMin,
                    CardMax = support.CardMax
                });
            }
            var customFormats = await _deviceRepository.GetAll().Where(x => (int)x.Type == (int)DeviceType.BitFormat).ToListAsync();
            foreach (var customFormat in customFormats)
            {
                var customFormatConfigDto = JsonSerializer.Deserialize<CustomFormatDto>(customFormat.Identity);
                var outputSupport = CardFormatHelper.ConvertToSuportFormat(customFormatConfigDto);
                result.SupportFormats.Add(new SupportFormatDto()
                {
                    Technology = customFormat.Address.Value,
                    ResourceText = customFormat.Name,
                    Bits = customFormatConfigDto.BitLength,
                    SiteCodeMin = 0,
                    SiteCodeMax = outputSupport.SiteCodeMax,
                    CardMin = 0,
                    CardMax = outputSupport.CardMax,
                    CustomFormat = true,
                    Id = customFormat.Id
                });
            }
            return result;
        }
        /// <summary>
        /// Reads the current user's ReportFilter row: when its ItemId is ParentCredentialGrp,
        /// Number filters by credential group; otherwise Number is passed as the cardholder filter.
        /// With no row, both filters are null.
        /// </summary>
        private async Task<IQueryable<CredentialForViewDto>> GetAllQuery(GetWmsCredentialsInput input)
        {
            var userId = (int)GetCurrentUser().Id;
            int? idFilter = null;
            var credentialGroupsAssignedCredMatch = false;
            var customFilter = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.ReportFilter && x.PrimaryId == userId);
            if (customFilter is not null)
            {
                credentialGroupsAssignedCredMatch = customFilter.ItemId == CustomFilterType.ParentCredentialGrp;
                idFilter = customFilter.Number;
            }
            if (credentialGroupsAssignedCredMatch)
            {
                return await this.GetAllQuery(null, idFilter, input);
            }
            else
            {
                return (await this.GetAllQuery(idFilter, null, input));
            }
        }
        private async Task<PagedResultDto<CredentialForViewDto>> ProcessPageResult(IQueryable<CredentialForViewDto> credentialForViewDtos, GetAllWmsCommonsInput input)
        {
            // Plain substring replacement, so "technology desc" becomes "technologytext desc" and
            // the client's column names sort on the text columns of the projection.
            if (!string.IsNullOrEmpty(input.Sorting))
            {
                // This is to perform the operation based on data available to the client
                input.Sorting = input.Sorting!.Replace("technology", "technologytext");
                input.Sorting = input.Sorting!.Replace("status", "statustext");
            }
            // This is done for sorting to happen across set of result
            var pagedAndFilteredCardHolders = credentialForViewDtos
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
                    .PageBy(input);
            // The total is counted on the unpaged query so the client gets the full result size
            // alongside one page.
            var totalCount = await credentialForViewDtos.CountAsync();
            var dtos = await pagedAndFilteredCardHolders.ToListAsync();
            foreach (var credential in dtos)
            {
                // ExtraInfo carries the encrypted card number; it is decrypted into CardNo, left
                // null when the text is not a number, and then cleared so the cipher text is not
                // returned.
                credential.CardNo = ulong.TryParse(CryptoPrivate.DecryptCypherText(credential.ExtraInfo), out var cardNo) ? cardNo : null;
                credential.ExtraInfo = null;
                ConvertCredentialDatetimeToUtc(credential);
            }
            return new PagedResultDto<CredentialForViewDto>(
                totalCount,
                dtos);
        }
        public async Task<PagedResultDto<CredentialForViewDto>> GetAll(GetWmsCredentialsInput input)
        {
            var filteredCredentials = await GetAllQuery(input);
            return await ProcessPageResult(filteredCredentials, input);
        }
        /// <summary>
        /// Requires a stored ReportFilter row for the user and throws InvalidParameter without one.
        /// AssignedCardInCredentialGrp uses the overridden GetAllQuery and GetAllQueryCount, and
        /// any other filter type uses the unassigned variants.
        /// </summary>
        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            _userId = (int)GetCurrentUser().Id;
            var customFilter = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.ReportFilter && x.PrimaryId == _userId);
            if (customFilter != null)
            {
                if (customFilter.ItemId == CustomFilterType.AssignedCardInCredentialGrp)
                {
                    return await this.UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
                }
                else
                {
                    return await this.UpdateSelectAll(input, this.GetAllUnassignedQuery<GetAllWmsCommonsInput>, this.GetAllUnassignedQueryCount<GetAllWmsCommonsInput>, !string.IsNullOrWhiteSpace(input.Filter));
                }
            }
            throw new UserFriendlyException((int)ResponseCodes.NotAcceptable, L("InvalidParameter"));
        }

        /// <summary>
        /// Returns at most the first 5000 ids of the filtered and sorted list for the base class's
        /// select-all handling.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetWmsCredentialsInput;
            var itemsQuery = (await GetAllQuery(input!)).OrderBy(string.IsNullOrEmpty(input!.Sorting) ? "id asc" : input.Sorting);

            var paging = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var result = await itemsQuery.PageBy(paging).ToListAsync();
            return result.Select(x => x.Id).ToList();
        }
        private async Task<IList<int>> GetAllUnassignedQuery<T>(T param)
        {
            var input = param as GetWmsCredentialsInput;
            // Forces NotAssigned on the caller's input object, so the change is visible to the
            // caller after the call.
            input!.Assignment = CredentialAssignment.NotAssigned;
            var itemsQuery = (await GetAllQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting);

            var paging = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };

            var result = await itemsQuery.PageBy(paging).ToListAsync();
            return result.Select(x => x.Id).ToList();
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // Counts with a new default input, so the result reflects the user's stored report
            // filter but none of param's fields.
            var input = new GetWmsCredentialsInput();
            var filtered = await GetAllQuery(input);
            return await filtered.CountAsync();
        }
        private async Task<int> GetAllUnassignedQueryCount<T>(T param)
        {
            var input = new GetWmsCredentialsInput();
            input.Assignment = CredentialAssignment.NotAssigned;
            // Counts the returned id list, which GetAllUnassignedQuery limits to 5000.
            return (await this.GetAllUnassignedQuery(input)).Count;
        }

        /// <summary>
        /// Soft-deletes every credential the user selected, using its own DbContext. For each one
        /// it raises a delete event and sends a panel delete. After every ten ids those entries are
        /// passed to ClearInProgessList and the context is saved, and at the end the user's
        /// SelectedItem rows are removed. Ids whose credential no longer exists are still counted
        /// and cleared.
        /// </summary>
        private async Task ProcessBatchDeleteCredentialsBackgound()
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var credentialIds = await db.CustomMaps.Where(x => (int)x.MapType == (int)CustomMapTypeDto.SelectedItem && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
            var mapList = new List<int>();
            foreach (var id in credentialIds)
            {
                // Avoid deleting related orphaned objects
                var credential = await db.Credentials.FirstOrDefaultAsync(x => x.Id == id);
                if (credential != null)
                {
                    credential.IsDeleted = true;
                    credential.DeleterUserId = _userId;
                    // Also marks the row through raw SQL against the UmsCredential table, in
                    // addition to the change on the tracked entity.
                    await db.Database.ExecuteSqlInterpolatedAsync($"update UmsCredential set IsDeleted = 1, DeleterUserId = {_userId} where id = {id}");
                    var cardholder = db.CardHolders.FirstOrDefault(i => credential.CardHolderId != null && i.Id == credential.CardHolderId);
                    var description = GetCredentialDescription(credential, cardholder);
                    await RaiseDbActionEventAsync(DeviceType.Credential, DbActionType.Deleted, id, description, _userId, _tenantId);

                    // Here we need send DB event to all the configured controllers directly
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, 0, id),
                        ConfigCommand = ConfigCommand.Delete
                    });
                }
                mapList.Add(id);
                if (mapList.Count == 10)
                {
                    await ClearInProgessList(db, mapList);
                    mapList.Clear();
                    await db.SaveChangesAsync();
                }
            }
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapTypeDto.SelectedItem}");
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// For example, a name "Main" and cardholder "Smith, John" give "Credential 'Main' For
        /// CardHolder 'Smith, John'" with localized words; an empty name leaves only the cardholder
        /// part, which starts with a space.
        /// </summary>
        private string GetCredentialDescription(WmsCredential credential, CardHolder cardholder)
        {
            var cardholderName = GetCardholderName(cardholder);
            string credentialName = string.IsNullOrWhiteSpace(credential.Name) ? "" : this.L("Credential") + " '" + credential.Name + "'";
            var forCardholderName = string.IsNullOrWhiteSpace(cardholderName) ? "" : $" {this.L("For")} {this.L("CardHolder")} '{cardholderName}'";
            return $"{credentialName}{forCardholderName}";
        }

        #region Pin Code Handlers
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IList<int>> GetAccessControllers(int credentialId)
        {
            IList<int>? mellalioControllers = null;

            var cardholder = await _credentialRepository.GetAll()
                                                .Join(_cardHolderRepository.GetAll(), card => card.CardHolderId, cholder => cholder.Id, (card, cholder) => new { card, cholder })
                                                .Where(x => x.card.Id == credentialId)
                                                .Select(x => x.cholder)
                                                .FirstOrDefaultAsync();
            if (cardholder is not null)
            {
                mellalioControllers = await GetAccessControllers(credentialId, cardholder.Id);
            }
            return mellalioControllers;
        }
        /// <summary>
        /// A cardholder whose UAGLinked is true is looked up through the UAG mapping by UAGId;
        /// otherwise through the access controller group mapping by the cardholder's own id.
        /// Matching ControllerAccessGroup rows give the controller ids.
        /// </summary>
        private async Task<IList<int>> GetAccessControllers(int credentialId, int cardholderId)
        {
            int primaryKey = cardholderId;
            var mapType = MELLALIOMapType.AccessControllerGroup;

            var cardholder = await _cardHolderRepository.FirstOrDefaultAsync(cardholderId);
            if (cardholder != null)
            {
                if (cardholder.UAGLinked is not null && cardholder.UAGLinked.Value)
                {
                    mapType = MELLALIOMapType.UAG;
                    primaryKey = cardholder.UAGId.Value;
                }
            }

            var controllers = await _mellalioRepository.GetAll()
                                                .Join(_mellalioMapRepository.GetAll(), mellalio => mellalio.Id, cagmap => cagmap.MELLALIOId, (mellalio, cagmap) => new { mellalio, cagmap })
                                                .Where(x => x.cagmap.PrimaryId == primaryKey && (int)x.cagmap.MapType == (int)mapType)
                                                .Select(x => x.mellalio.ControllerId)
                                                .ToListAsync();
            return controllers;
        }

        [HttpPost]
        public async Task UpdateCredentialPinCode(CredentialPinCodeDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!_updatePinCodeList.IsNullOrEmpty())
                {
                    List<SendConfigMsg> list = new List<SendConfigMsg>();
                    foreach (var updatePinDto in _updatePinCodeList)
                    {
                        SendConfigMsg item = new SendConfigMsg
                        {
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, updatePinDto.ControllerId, _credentialId),
                            ConfigCommand = ConfigCommand.Create
                        };
                        list.Add(item);
                    }
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(list);
                }
            };

            if (input.ControllerId > 0)
            {
                var controllerName = await GetDeviceName(input.ControllerId, null);
                ControllerPinCodeDto pincodeDto = new ControllerPinCodeDto
                {
                    ControllerId = input.ControllerId,
                    Id = input.Id,
                    PinCode = input.PinCode,
                    ControllerName = controllerName,
                };
                await UpdateControllerPinCode(pincodeDto);
                // Returns before _updatePinCodeList is set, so this method's Completed handler
                // sends nothing and UpdateControllerPinCode's own handler pushes the change.
                return;
            }

            var currentAccessControllers = await GetAccessControllers(input.Id);
            if (currentAccessControllers != null)
            {
                var controllers = await _credentialRepository.GetAll()
                    .Join(_customMapRepository.GetAll(),
                        card => new { Id = card.CredentialGroupId, MapType = MappingType.CredentialGroup },
                        map => new { Id = map.ItemId, MapType = map.MapType },
                        (card, map) => new { card, map })
                    .Where(x => x.card.Id == input.Id && currentAccessControllers.Contains(x.map.PrimaryId))
                    .Select(x => new UpdatePinData() { ControllerId = x.map.PrimaryId }).ToListAsync();

                _updatePinCodeList = controllers;

                if (!_updatePinCodeList.IsNullOrEmpty())
                {
                    var checkPinInput = new CheckCredentialPinCodeDto
                    {
                        Id = input.Id,
                        PinCode = input.PinCode,
                        ControllerIds = _updatePinCodeList.Select(x => x.ControllerId).ToArray()
                    };
                    // A single check across all chosen controllers, then the same encrypted value
                    // is stored on each.
                    var encryptedPin = await CheckForDuplicatePin(checkPinInput);
                    foreach (var updatePinDto in _updatePinCodeList)
                    {
                        updatePinDto.EncryptedPin = encryptedPin;
                    }

                    foreach (var updatePinDto in _updatePinCodeList)
                    {
                        var controllerName = await GetDeviceName(updatePinDto.ControllerId, null);
                        ControllerPinCodeDto pincodeDto = new ControllerPinCodeDto
                        {
                            ControllerId = updatePinDto.ControllerId,
                            Id = input.Id,
                            PinCode = input.PinCode,
                            ControllerName = controllerName,
                        };
                        await StoreControllerPinCode(pincodeDto, updatePinDto.EncryptedPin);
                    }

                }
            }
        }

        /// <summary>
        /// Clears the PIN by running UpdateCredentialPinCode with a null PIN, so ControllerId still
        /// picks one controller or all of them.
        /// </summary>
        [HttpPost]
        public async Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input)
        {
            CredentialPinCodeDto pinCodeDto = new CredentialPinCodeDto
            {
                ControllerId = input.ControllerId,
                Id = input.Id,
                PinCode = null
            };
            await UpdateCredentialPinCode(pinCodeDto);
        }
        /// <summary>
        /// Returns the encrypted PIN, or null when the PIN is empty, in which case no check is
        /// made. Other credentials' PIN and both duress codes on the given controllers are compared
        /// as encrypted text, and any match throws DuplicatePin with the number of matching rows.
        /// </summary>
        private async Task<string> CheckForDuplicatePin(CheckCredentialPinCodeDto input)
        {
            string encryptedPin = null;
            if (!string.IsNullOrEmpty(input.PinCode))
            {
                // Get the encrypted pin
                encryptedPin = CryptoPrivate.EncryptCredential(input.PinCode);
                // Check on each controller of the credential group the combination maps to a unique pin
                var sameCard = _userNumberRepository.GetAll()
                                                    .Where(x => x.CredentialId != input.Id && input.ControllerIds.Contains(x.ControllerId) && (x.PinCode == encryptedPin || x.DuressCode1 == encryptedPin || x.DuressCode2 == encryptedPin));
                if (sameCard.Any())
                {
                    int duplicateCount = await sameCard.CountAsync();
                    throw new Abp.UI.UserFriendlyException((int)ResponseCodes.DuplicatePin, L("DuplicatePIN", duplicateCount));
                }
            }
            return encryptedPin;
        }

        /// <summary>
        /// Needs a credential that has a cardholder. An existing UserNumber row for the credential
        /// and controller is updated; otherwise a user number is requested from
        /// GetNextAvailableUserNumber, pending changes are saved, and the row is read again. Only
        /// when it now exists are the PIN and duress codes written to it. _credentialId is set only
        /// when the row has a user number, which gates the panel push in the Completed handlers.
        /// </summary>
        private async Task StoreControllerPinCode(ControllerPinCodeDto input, string encryptedPin)
        {
            var credential = await _credentialRepository.FirstOrDefaultAsync(input.Id);
            if (credential != null)
            {
                // The duress codes are derived from the plain PIN, so a null PIN yields whatever
                // GetDuressPinCodes returns for null.
                var (duressCode1, duressCode2) = CryptoPrivate.GetDuressPinCodes(input.PinCode);
                var cardholder = await _cardHolderRepository.GetAsync(credential.CardHolderId!.Value);
                var cardholderName = GetCardholderName(cardholder);
                // =============== Save pin code ======================
                var userNumber = await _userNumberRepository.FirstOrDefaultAsync(x => x.CredentialId == input.Id && x.ControllerId == input.ControllerId);
                if (userNumber != null)
                {
                    userNumber.PinCode = encryptedPin;
                    userNumber.DuressCode1 = duressCode1;
                    userNumber.DuressCode2 = duressCode2;
                    if (userNumber.UserNo > 0)
                        _credentialId = input.Id;
                    var logMessage = await GetCredentialPinCodeDescription(input, credential, cardholderName);
                    await RaiseDbActionEventAsync(DeviceType.Credential, DbActionType.Modified, input.Id, logMessage);
                }
                else
                {
                    var userPacket = new UserPacket {ControllerId = input.ControllerId, CardId = input.Id, PanelUserName = cardholderName};
                    int? userNo = await GetNextAvailableUserNumber(_userNumberRepository, userPacket);
                    if (userNo != null && userNo > 0)
                    {
                        await _unitOfWorkManager.Current.SaveChangesAsync();
                        var newUserNumber = await _userNumberRepository.FirstOrDefaultAsync(x => x.CredentialId == input.Id && x.ControllerId == input.ControllerId);
                        if (newUserNumber != null)
                        {
                            newUserNumber.PinCode = encryptedPin;
                            newUserNumber.DuressCode1 = duressCode1;
                            newUserNumber.DuressCode2 = duressCode2;
                            _credentialId = input.Id;
                            var logMessage = await GetCredentialPinCodeDescription(input, credential, cardholderName);
                            await RaiseDbActionEventAsync(DeviceType.Credential, DbActionType.Added, input.Id, logMessage);
                        }
                    }
                }
            }
        }

        private async Task<string> GetCredentialPinCodeDescription(ControllerPinCodeDto input, WmsCredential credential, string cardholderName)
        {
            var controllerName = await GetControllerName(input);
            string credentialName = string.IsNullOrWhiteSpace(credential.Name) ? "" : this.L("Credential") + " '" + credential.Name + "'";
            var forCardholderName = string.IsNullOrWhiteSpace(cardholderName) ? "" : $" {this.L("For")} {this.L("CardHolder")} '{cardholderName}'";
            // For example: "Credential 'Main' Pin Code For CardHolder 'Smith, John', For
            // Controller 'Door 1'", with each word localized.
            string logMessage = credentialName + " " + this.L("Pin") + " " + this.L("Code") + forCardholderName + ", ";
            logMessage += this.L("For") + " " + this.L("Controller") + " '" + controllerName + "'";
            return logMessage;
        }

        /// <summary>
        /// Prefers the name already on the DTO and only asks the audit helper when it is null; a
        /// null DTO gives an empty name.
        /// </summary>
        private async Task<string> GetControllerName(ControllerPinCodeDto input)
        {
            string controllerName = "";
            if (input != null)
            {
                if (input.ControllerName == null)
                {
                    controllerName = await _credentialAuditHelper.GetControllerName(input.ControllerId);
                }
                else
                {
                    controllerName = input.ControllerName;
                }
            }
            return controllerName;
        }
        /// <summary>
        /// "Last, First" when a first name is present, the last name alone otherwise, and an empty
        /// string for a null cardholder.
        /// </summary>
        private string GetCardholderName(CardHolder cardholder)
        {
            if (cardholder != null)
            {
                if (!string.IsNullOrWhiteSpace(cardholder.FirstName))
                {
                    return cardholder.LastName + ", " + cardholder.FirstName;
                }
                return cardholder.LastName;
            }
            return string.Empty;
        }
        /// <summary>
        /// Checks and stores the PIN for one controller, then records that controller for the
        /// Completed handler, which sends a Create config once the unit of work finishes. The field
        /// is set after storing, so a duplicate PIN exception leaves it at -1 and nothing is sent.
        /// </summary>
        private async Task UpdateControllerPinCode(ControllerPinCodeDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_credentialId != -1 && _pinCodeUpdateControllerId != -1)
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Credential, _pinCodeUpdateControllerId, _credentialId),
                        ConfigCommand = ConfigCommand.Create
                    });
                }
            };

            CheckCredentialPinCodeDto checkPinInput = new CheckCredentialPinCodeDto
            {
                ControllerIds = new int[] { input.ControllerId },
                Id = input.Id,
                PinCode = input.PinCode,
            };
            var encryptedPin = await CheckForDuplicatePin(checkPinInput);
            await StoreControllerPinCode(input, encryptedPin);
            _pinCodeUpdateControllerId = input.ControllerId;
        }
        /// <summary>
        /// Returns null when the credential has no UserNumber row on that controller; PinCode is
        /// the stored value, not decrypted here, and a null CredentialId becomes 0.
        /// </summary>
        public async Task<ControllerPinCodeDto> GetControllerPinCode(ControllerPinCodeInput input)
        {
            var controllerPindCode = await _userNumberRepository.GetAll()
                                     .Join(_deviceRepository.GetAll(), userNumber => userNumber.ControllerId, dev => dev.Id, (userNumber, dev) => new { userNumber, dev })
                                     .Where(x => x.userNumber.CredentialId == input.Id && x.userNumber.ControllerId == input.ControllerId)
                                     .Select(x => new ControllerPinCodeDto
                                     {
                                         Id = x.userNumber.CredentialId ?? 0,
                                         ControllerId = x.userNumber.ControllerId,
                                         PinCode = x.userNumber.PinCode,
                                         ControllerName = x.dev.Name
                                     }
                                     ).FirstOrDefaultAsync();

            return controllerPindCode;
        }
        #endregion

        /// <summary>
        /// Lists credentials of one cardholder for API callers, ignoring the user's stored report
        /// filter and including every assignment state.
        /// </summary>
        public async Task<PagedResultDto<CredentialForViewDto>> GetAllForApi(GetCredentialInput input)
        {
            int? cardholderIdFilter = input.CardholderId;
            int? credentialGroupIdFilter = null;
            var filter = new GetWmsCredentialsInput()
            {
                Assignment = CredentialAssignment.All,
                Filter = input.Filter,
                MaxResultCount = input.MaxResultCount,
                OnlySelected = false,
                SkipCount = input.SkipCount,
                Sorting = input.Sorting
            };
            var credentialForViewDtos = await GetAllQuery(cardholderIdFilter, credentialGroupIdFilter, filter);
            return await ProcessPageResult(credentialForViewDtos, input);
        }
        /// <summary>
        /// Lists credentials of one credential group, passing OnlySelected through and ignoring the
        /// user's stored report filter.
        /// </summary>
        public async Task<PagedResultDto<CredentialForViewDto>> GetAllForGroup(GetCredentialInGroupInput input)
        {
            int? cardholderIdFilter = null;
            int? credentialGroupIdFilter = input.CredentialGroupId;
            var filter = new GetWmsCredentialsInput()
            {
                Assignment = CredentialAssignment.All,
                Filter = input.Filter,
                MaxResultCount = input.MaxResultCount,
                OnlySelected = input.OnlySelected,
                SkipCount = input.SkipCount,
                Sorting = input.Sorting
            };
            var credentialForViewDtos = await GetAllQuery(cardholderIdFilter, credentialGroupIdFilter, filter);
            return await ProcessPageResult(credentialForViewDtos, input);
        }
    }
}
