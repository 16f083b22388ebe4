using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Application.Shared;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Overrides the hooks of RetrieveDoubleByteConfig for user records. All database work goes
    /// through the inherited _dbContext, and every cache here belongs to one instance, so nothing
    /// cached outlives a single retrieve object except the static semaphore.
    /// </summary>
    [Config(DeviceType.UnifiedUser)]
    class RetrieveUserConfig : RetrieveDoubleByteConfig
    {
        /// <summary>
        /// MELLALIO key to MELLALIO id, filled by CheckAndCreateMELLALIO for this instance.
        /// </summary>
        ConcurrentDictionary<long, int> _cachedCAGs;
        /// <summary>
        /// Number of the last record stored by StoreRecord. It is set only after
        /// CreateOrUpdateUserRecord returns, so a record whose storing threw is not counted, and
        /// ExecuteCommandAsync resumes from this value plus one.
        /// </summary>
        int _lastProccessedUser = 0;
        readonly int BulkQuantity = 1000;
        /// <summary>
        /// Credential groups assigned to this controller, keyed by group id.
        /// CheckAndAssignCredentialGroup fills it and LookupCardInfo searches it by technology or
        /// bit length. It starts empty for each instance, so a card decoded before any group has
        /// been assigned here gets no CredentialGroupId from the lookup.
        /// </summary>
        ConcurrentDictionary<int, CredentialGroup> _assingedFormats;
        /// <summary>
        /// Department given to every card holder written by CreateOrUpdateUserRecord; nothing in
        /// this class changes it from 1.
        /// </summary>
        int _departmentId = 1;
        /// <summary>
        /// Set whenever a retrieved card, PIN or email is cleared or skipped because it clashes
        /// with data already stored.
        /// </summary>
        bool _forceDownload;
        /// <summary>
        /// The header selects the user retrieve request, and both caches start empty for every new
        /// instance.
        /// </summary>
        public RetrieveUserConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveUsers;
            _cachedCAGs = new ConcurrentDictionary<long, int>();
            _assingedFormats = new ConcurrentDictionary<int, CredentialGroup>();
        }

        public async override Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);
        }
        /// <summary>
        /// For NAC models the request is command byte 0xA3, retrieve type 0x05, then start and end
        /// as three bytes each, lowest byte first; bits above 24 are dropped. Example: start 70000
        /// is 0x011170 and is sent as 0x70, 0x11, 0x01. Other models use the base payload.
        /// </summary>
        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                return new List<byte>
                {
                    (byte) 0xA3,
                    (byte) 0x05, //retrieve type
                    (byte) start,
                    (byte) (start >> 8),
                    (byte) (start >> 16),
                    (byte) end,
                    (byte) (end >> 8),
                    (byte) (end >> 16)
                };
            }
            return base.BuildRetrievePayload(start, end);
        }

        /// <summary>
        /// NAC packets carry a 24-bit record number at offset 3: a 16-bit value read by
        /// TcUtility.GetUInt16, then one byte that becomes bits 16 to 23. Example: 0x1234 followed
        /// by 0x02 gives 0x021234, user 135732. Other models read a 16-bit number at offset 2. Both
        /// parsers use this for UserNumber and start reading fields right after it, at offsets 6
        /// and 4.
        /// </summary>
        protected override int GetCurrentRecord(byte[] packet) //header 0x05
        {
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                int iLoc = 3;
                ushort lowerByte = TcUtility.GetUInt16(packet, ref iLoc);
                int upperByte = TcUtility.GetByte(packet, ref iLoc, 0);
                return lowerByte + (upperByte << 16);
            }
            return TcUtility.GetUInt16(packet, 2);
        }

        /// <summary>
        /// A failed base retrieve becomes a restart when at least one user past the start number
        /// was stored. If nothing past the start was stored, the original error is returned
        /// unchanged.
        /// </summary>
        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            var error = await base.ExecuteCommandAsync();
            if (error != ErrorCode.OK)
            {
                var dvUserMin = UidHelper.GetDeviceNumber(_msg.StartUid);
                // Example: StartUid is user 1, EndUid is user 500, and the failure comes after
                // user 120 was stored. A new request covers 121 to 500 and RetrieveInterupted is
                // returned. If 500 or more had been reached, or EndUid is empty so dvUserMax stays
                // 0, the result becomes OK.
                if (_lastProccessedUser > dvUserMin)
                {
                    int dvUserMax = 0;
                    if (!string.IsNullOrEmpty(_msg.EndUid))
                    {
                        dvUserMax = UidHelper.GetDeviceNumber(_msg.EndUid);
                    }
                    if (_lastProccessedUser < dvUserMax)
                    {
                        // The new start uid is built from DeviceType.UnifiedUser, this controller
                        // and the next user number, and the original EndUid is passed unchanged.
                        await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(DeviceType.UnifiedUser, _controllerData.Id, _lastProccessedUser + 1), _msg.EndUid);
                        //don't store last starting/stopping point specific
                        error = ErrorCode.RetrieveInterupted;
                    }
                    else
                    {
                        error = ErrorCode.OK;
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Name retrieval is skipped for users. Nothing is sent and OK is returned; user names are
        /// parsed from each record packet by the two parsers instead.
        /// </summary>
        protected override async Task<ErrorCode> RetrieveEntityName(GalbevexProtocol.Header header)
        {
            await Task.CompletedTask;//skip retrieve
            return ErrorCode.OK;
        }

        /// <summary>
        /// Each record is parsed by the layout of the controller model and merged into the database
        /// before _lastProccessedUser moves, so the resume point used by ExecuteCommandAsync never
        /// passes a record whose storing threw.
        /// </summary>
        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            _logger.LogDebug("Storing user record {recordNo} begin", recordNo);
            UserUploadInfo userInfo = TcUtility.IsNACModel(_controllerData.Model) ?
                ParseNacUserInfo(packet) :
                ParseUserInfo(packet);

            await CreateOrUpdateUserRecord(userInfo);
            _lastProccessedUser = recordNo;
            _logger.LogDebug("Storing user record {recordNo} end", recordNo);

        }

        /// <summary>
        /// Raises an event against the controller itself: the uid is built from DeviceType.Unknown,
        /// 0 and the controller id, and reason is carried as OtherInfo. It is used for duplicate
        /// cards, duplicate PINs, email conflicts and removals from a UAG.
        /// </summary>
        protected Task RaiseCommsErrorEventAsync(EventCode eventCode, string reason = null)
        {
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Unknown, 0, _controllerData.Id);
            var info = new EventCosInfo
            {
                DeviceUid = deviceUid,
                EventCode = eventCode,
                ControllerId = _controllerData.Id,
                RegionId = _controllerData.RegionId,
                EventInfoData = new EventInfoData { OtherInfo = reason }
            };
            return EventServiceClient.RaiseEventAsync(info, (byte)90, 0);
        }
        #region template - class definition
        #region delegate
        #endregion
        #region constructor

        #endregion
        #region private attribute

        #endregion
        #region public attribute

        #endregion
        #region override, not public

        #endregion
        #region public
        #endregion
        #region not public

        /// <summary>
        /// Compares credential.RawData with other stored credentials, leaving the credential itself
        /// out when its Id is above 0. Empty data or the zero card pattern skip the check and
        /// return true. An unowned match given to a new credential hands over its Id, Name and
        /// group, and returns true. A soft-deleted match returns true, and a new credential also
        /// takes its Id with IsDeleted cleared. Any other match is a duplicate: an event is raised,
        /// the card data become the zero pattern, technology is set to 0, and false is returned.
        /// </summary>
        async Task<bool> ValidateCard(WmsCredential credential, UserUploadInfo userInfo)
        {
            if (!string.IsNullOrEmpty(credential.RawData))
            {
                var existCD = await _dbContext.Credentials.FirstOrDefaultAsync(x => x.RawData == credential.RawData && (credential.Id > 0 && x.Id != credential.Id || credential.Id == 0) && credential.RawData != "0.0.0.0.0.0.0");
                if (existCD != null)
                {
                    if (existCD.CardHolderId == null && credential.Id == 0)
                    {
                        // Taking the found row's Id makes the caller update that row instead of
                        // adding a second credential with the same card data.
                        credential.Id = existCD.Id;
                        credential.Name = existCD.Name;
                        credential.CredentialGroupId = existCD.CredentialGroupId;
                        return true;
                    }
                    if (existCD.IsDeleted)
                    {
                        if (credential.Id == 0)
                        {
                            credential.Id = existCD.Id;
                            credential.IsDeleted = false;
                        }
                    }
                    else
                    {
                        await RaiseCommsErrorEventAsync(EventCode.RetrieveUserDuplicateCard, $"Retrieve user {userInfo.UserNumber} failed Card duplicate {credential.RawData}");
                        //make invalid card data
                        credential.RawData = "0.0.0.0.0.0.0";
                        if (userInfo.CardInfo != null)
                        {
                            userInfo.CardInfo.Technology = 0;
                        }
                        _forceDownload = true;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a user number on this controller, belonging to another credential, whose PIN
        /// or either duress code equals the encrypted PIN. On a match all three codes on userInfo
        /// are cleared, so the user number is saved without them, an event is raised and false is
        /// returned. An empty PIN is not checked, and both callers go on storing whatever the
        /// result.
        /// </summary>
        async Task<bool> ValidatePinCode(UserUploadInfo userInfo, int credentialId)
        {
            bool pinValid = true;
            string encryptedPin = userInfo.UserPin;
            if (!string.IsNullOrEmpty(encryptedPin))
            {
                var existPin = await _dbContext.UserNumbers.FirstOrDefaultAsync(x => x.CredentialId != credentialId && x.ControllerId == _controllerData.Id &&
                (x.PinCode == encryptedPin || x.DuressCode1 == encryptedPin || x.DuressCode2 == encryptedPin));
                if (existPin != null)
                {
                    pinValid = false;
                    userInfo.UserPin = null;
                    userInfo.DurresPin1 = null;
                    userInfo.DurresPin2 = null;
                    _forceDownload = true;
                    await RaiseCommsErrorEventAsync(EventCode.RetrieveUserDuplicateCard, $"Retrieve user {userInfo.UserNumber} failed PIN duplicate");
                }
            }
            return pinValid;
        }

        /// <summary>
        /// Turns the record's door, alarm and floor groups into a controller access group id. It
        /// returns -1 for the no-access combination; otherwise it returns the cached id, the id of
        /// an existing row for this controller and key, or the id of a newly created row. The
        /// database calls here are synchronous.
        /// </summary>
        private int CheckAndCreateMELLALIO(UserUploadInfo userInfo)
        {
            // Door group 0, alarm group 1 and floor group 0 mean no access and map to -1. No MELLALIO
            // row is created for that key.
            var noAccessMELLALIO = TcUtility.GetPanelAccessGroup(0, 1, 0);
            var mellalioKey = TcUtility.GetPanelAccessGroup(userInfo.DoorGroup, userInfo.AlarmGroup, userInfo.FloorGroup);
            if (mellalioKey == noAccessMELLALIO)
            {
                return -1;//No Access MELLALIO
            }
            //first, check cached dictionary
            if (_cachedCAGs.ContainsKey(mellalioKey))
            {
                // MELLALIO ids are cached per instance by key, so each combination reaches the database
                // at most once per instance.
                _logger.LogDebug("MELLALIO is already exist {0}.............", mellalioKey);
                return _cachedCAGs[mellalioKey];
            }

            int mellalioId = -1;
            //next, check the DB
            var mellalioEntity = _dbContext.ControllerAccessGroups.FirstOrDefault(x => x.MELLALIOUniqueKey == mellalioKey && x.ControllerId == _controllerData.Id);
            if (mellalioEntity == null)
            {
                // The new row's name lists the non-zero groups joined by '+'. Examples: door 3,
                // alarm 2, floor 0 gives DG3+AG2; door 0, alarm 5, floor 4 gives AG5+FG4; door 0,
                // alarm 0, floor 0 gives an empty name.
                string name = userInfo.DoorGroup == 0 ? string.Empty : $"DG{userInfo.DoorGroup}";
                if (userInfo.AlarmGroup > 0)
                {
                    name = string.IsNullOrEmpty(name) ? $"AG{userInfo.AlarmGroup}" : $"{name}+AG{userInfo.AlarmGroup}";
                }
                if (userInfo.FloorGroup > 0)
                {
                    name = string.IsNullOrEmpty(name) ? $"FG{userInfo.FloorGroup}" : $"{name}+FG{userInfo.FloorGroup}";
                }
                var mellalio = new ControllerAccessGroup
                {
                    MELLALIOUniqueKey = mellalioKey,
                    CreationTime = DateTime.Now,
                    AlarmGroupNo = userInfo.AlarmGroup,
                    DoorGroupNo = userInfo.DoorGroup,
                    FloorGroupNo = userInfo.FloorGroup,
                    ControllerId = _controllerData.Id,
                    TenantId = _controllerData.TenantId,
                    RegionId = _controllerData.FirstAllowedRegionId,
                    Name = name
                };
                _dbContext.Add(mellalio);
                // Saved at once so the new Id is known for the cache and the MELLALIO map.
                _dbContext.SaveChanges();
                mellalioId = mellalio.Id;
                _cachedCAGs[mellalioKey] = mellalioId;
            }
            else
            {
                mellalioId = mellalioEntity.Id;
                _cachedCAGs[mellalioKey] = mellalioId;
            }
            return mellalioId;
        }
        /// <summary>
        /// Refreshes one existing credential from the record and upserts its user number on this
        /// controller. It returns -1 when ValidateCard finds a duplicate card, before the Update
        /// call and the user-number step. Otherwise it returns the count from SaveChangesAsync.
        /// </summary>
        private async Task<int> UpdateUserCredentialAsync(quadavanDbContext context, WmsCredential credential, UserUploadInfo userInfo)
        {
            credential.Status = CredentialStatus.Active;
            credential.Flags = userInfo.UserFlags;
            credential.SiteCode = userInfo.CardInfo?.SiteCode;
            credential.CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString());
            credential.StartDate = userInfo.StartDate;
            credential.EndDate = userInfo.EndDate;

            if (!(await ValidateCard(credential, userInfo)))
            {
                return -1;
            }

            //a duplicated pin code is cleared, the credential is stored anyway
            await ValidatePinCode(userInfo, credential.Id);
            // The raw data are replaced and a group is resolved only when the panel's card data
            // differ from the stored value; a group result of 0 keeps the current group. When the
            // data are unchanged, the current group is only checked to be mapped to this
            // controller and cached.
            if (credential.RawData != userInfo.RawCardData)
            {
                credential.RawData = userInfo.RawCardData;
                var credGrpId = await CheckAndCreateCredentialGroupAsync(context, userInfo);
                if (credGrpId > 0)
                {
                    credential.CredentialGroupId = credGrpId;
                }
            }
            else
            {
                await CheckAndAssignCredentialGroup(context, credential.CredentialGroupId);
            }
            context.Credentials.Update(credential);

            // The user number row is keyed by credential id and controller, so retrieving the same
            // user again overwrites its number, PIN and duress codes instead of adding a row.
            var forUpdate = await context.UserNumbers.FirstOrDefaultAsync(x => x.CredentialId == credential.Id && x.ControllerId == _controllerData.Id);
            if (forUpdate != null)
            {
                forUpdate.UserNo = userInfo.UserNumber;
                forUpdate.PinCode = userInfo.UserPin;
                forUpdate.DuressCode1 = userInfo.DurresPin1;
                forUpdate.DuressCode2 = userInfo.DurresPin2;
            }
            else
            {
                context.UserNumbers.Add(new UserNumber
                {
                    ControllerId = _controllerData.Id,
                    TenantId = _controllerData.TenantId,
                    CredentialId = credential.Id,
                    UserNo = userInfo.UserNumber,
                    PinCode = userInfo.UserPin,
                    DuressCode1 = userInfo.DurresPin1,
                    DuressCode2 = userInfo.DurresPin2
                });
            }
            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Decodes raw card data into site code, card number and technology, then picks a
        /// credential group from _assingedFormats. It returns null when no format matches and the
        /// record is not a PIN-only user without a card. When formats match but none decodes, the
        /// last decoded result, with technology 0, is returned.
        /// </summary>
        private CardInfo LookupCardInfo(string rawCardData, bool hasPIN)
        {
            CardInfo cardInfo = null;
            var allFormats = CachedManager.Instance.GetAllMatchedCardFormats(rawCardData);
            if (!allFormats.IsNullOrEmpty())
            {
                SupportFormat foundFormat = null;
                foreach (var format in allFormats)
                {
                    // A format whose technology already has an assigned group is preferred, and
                    // the list is cut down to that format alone before decoding.
                    if (_assingedFormats.FirstOrDefault(x => x.Value.Technology == format.Technology).Value != null)
                    {
                        foundFormat = format;
                        break;
                    }
                }
                if (foundFormat != null)
                {
                    allFormats.Clear();
                    allFormats.Add(foundFormat);
                }
                // The first format that decodes with a non-zero technology ends the loop. A
                // matching group overwrites both CredentialGroupId and Technology. With no
                // matching group, the decoded values stand and no group id is set.
                foreach (var format in allFormats)
                {
                    cardInfo = CardFormatHelper.CalcSitecodeCardNumber(rawCardData, format);
                    if (cardInfo.Technology != 0)//found
                    {
                        //find the best match for raw card data - card group
                        //if BitLength is 26/27/32 then look for an including format which has the same bit length
                        //to support reader mode/site code mode which supports ignoring parity-bit
                        if (IsNoParityBitLength(format.Bits))
                        {
                            var credGrp = _assingedFormats.FirstOrDefault(x => x.Value.BitLength == format.Bits);
                            //in case source format is 26/27/32 bits, but not match any cred group - stop looking
                            if (credGrp.Value == null)
                                break;

                            cardInfo.CredentialGroupId = credGrp.Key;
                            cardInfo.Technology = credGrp.Value.Technology;
                            break;
                        }
                        //else - find cred grp with the same technology
                        var credGrp1 = _assingedFormats.FirstOrDefault(x => x.Value.Technology == format.Technology);
                        //in case source format is NOT 26/27/32 bits, but not match any cred group - stop looking
                        if (credGrp1.Value == null)
                            break;

                        cardInfo.CredentialGroupId = credGrp1.Key;
                        cardInfo.Technology = credGrp1.Value.Technology;
                        break;
                    }
                }
            }
            else if (hasPIN && IsNullCard(rawCardData))
            {
                // PIN-only fallback, reached only when no format matched: technology 16 with the
                // assigned group of that technology, or group id 0 if none is assigned.
                var credGrp = _assingedFormats.FirstOrDefault(x => x.Value.Technology == 16);//pin only
                cardInfo = new CardInfo
                {
                    Technology = 16,
                    CredentialGroupId = credGrp.Value != null ? credGrp.Value.Id : 0
                };
            }
            return cardInfo;
        }
        //UserPin is encrypted and store in wms
        private UserUploadInfo ParseUserInfo(byte[] packet)
        {
            UserUploadInfo info = new UserUploadInfo();
            info.UserNumber = GetCurrentRecord(packet);
            int iLoc = 4;

            info.DoorGroup = TcUtility.GetByte(packet, ref iLoc, 0);
            info.FloorGroup = TcUtility.GetByte(packet, ref iLoc, 0);
            // The alarm group byte is stored plus one, so a raw 0 becomes alarm group 1. With door
            // and floor group 0 that is the no-access key in CheckAndCreateMELLALIO.
            info.AlarmGroup = TcUtility.GetByte(packet, ref iLoc, 0) + 1;
            info.UserFlags = TcUtility.GetByte(packet, ref iLoc, 0);//0x01 - late open, + 0x10 - trigger latch relay, 
            info.UserPin = TcUtility.GetBCDPin(packet, ref iLoc);
            if (info.UserPin.Length > 0)
            {
                // Duress codes are derived from the plain PIN before UserPin is replaced by its
                // encrypted form; reversing these lines would hand the encrypted text to
                // GetDuressPinCodes.
                var (duressPin1, duressPin2) = CryptoPrivate.GetDuressPinCodes(info.UserPin);
                info.UserPin = CryptoPrivate.EncryptCredential(info.UserPin);
                info.DurresPin1 = duressPin1;
                info.DurresPin2 = duressPin2;
            }

            info.RawCardData = TcUtility.GetRawCardData(packet, ref iLoc);
            // A non-empty PIN string marks the user as having a PIN, which lets a user with no
            // card fall back to the PIN-only group in LookupCardInfo.
            info.CardInfo = LookupCardInfo(info.RawCardData, info.UserPin.Length > 0);
            // The name is read only when at least 16 bytes remain. In a shorter packet
            // PanelUserName stays unset and the dates are read from the same offset.
            if (packet.Length >= iLoc + 16)//PanelUserName
            {
                info.PanelUserName = TcUtility.GetName(packet, iLoc, 16);
                iLoc += 16;
            }

            // Example: 'SMITH JOHN PAUL' gives last name SMITH and first name JOHN PAUL. An empty
            // name for user 42 gives USER_42 and an empty first name, and PanelUserName is then
            // built from those two.
            info.LastName = ExtractLastName(info.PanelUserName, info.UserNumber);
            info.FirstName = ExtractFirstName(info.PanelUserName);
            if (string.IsNullOrEmpty(info.PanelUserName))
            {
                info.PanelUserName = TcUtility.BuildPanelUserName(info.FirstName, info.LastName);
            }

            // FindSystemTimeZoneById throws for an id it does not know, and this call sits outside
            // the try blocks, so that would fail the whole record. Dates arrive in panel local
            // time and are stored as UTC. A failure while reading or converting a date is logged,
            // and parsing continues.
            var panelTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_commsConnection.TimezoneId);
            try
            {
                info.StartDate = TcUtility.GetUserDate(packet, ref iLoc);
                if (info.StartDate.HasValue)
                    info.StartDate = TimeZoneInfo.ConvertTimeToUtc(info.StartDate.Value, panelTimeZone);//convert panel time to utc
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse start date for user {info.UserNumber}: {ex.Message}");
            }
            try
            {
                info.EndDate = TcUtility.GetUserDate(packet, ref iLoc);
                if (info.EndDate.HasValue)
                    info.EndDate = TimeZoneInfo.ConvertTimeToUtc(info.EndDate.Value, panelTimeZone);//convert panel time to utc
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse end date for user {info.UserNumber}: {ex.Message}");
            }

            // The web login block is read only for WildFireX at version 200 or above. It holds a
            // length byte with that many name bytes, one skipped byte, a password flag byte, and
            // then 48 password bytes, kept as Base64 when the flag is 1 and the packet is long
            // enough.
            if (_controllerData.Model == PanelModel.WildFireX && _controllerData.VersionNumber >= 200)
            {
                byte weblen = TcUtility.GetByte(packet, ref iLoc, 0);
                if (weblen > 0)
                {
                    // Web login name
                    info.Email = TcUtility.GetName(packet, iLoc, weblen);
                    iLoc += weblen;
                }
                iLoc++; // Custom PIN length - never used

                // Always plen == 48 because of the centralized receiver login 
                int plen = 48;
                byte isPassword = TcUtility.GetByte(packet, ref iLoc, 0);
                if (isPassword == 1 && iLoc + plen <= packet.Length)
                {
                    try
                    {
                        info.WebPassword = Convert.ToBase64String(packet, iLoc, plen);
                        iLoc += plen;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to web password for user {info.UserNumber}: {ex.Message}");
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// NAC layout: after the 24-bit record number, fields start at offset 6. Door and floor
        /// groups are 16 bits each, and the one-byte alarm group is kept as read, without the plus
        /// one of ParseUserInfo. The NAC PIN and card data, both dates and the flag byte follow,
        /// with the flags last. No name is read, so the names fall back to USER_ and the user
        /// number, and no web login block is parsed.
        /// </summary>
        private UserUploadInfo ParseNacUserInfo(byte[] packet)
        {
            UserUploadInfo info = new UserUploadInfo();
            info.UserNumber = GetCurrentRecord(packet);
            int iLoc = 6;

            info.DoorGroup = TcUtility.GetUInt16(packet, ref iLoc);
            info.FloorGroup = TcUtility.GetUInt16(packet, ref iLoc);
            info.AlarmGroup = TcUtility.GetByte(packet, ref iLoc, 0);
            info.UserPin = TcUtility.GetNacBCDPin(packet, ref iLoc);
            if (info.UserPin.Length > 0)
            {
                var (duressPin1, duressPin2) = CryptoPrivate.GetDuressPinCodes(info.UserPin);
                info.UserPin = CryptoPrivate.EncryptCredential(info.UserPin);
                info.DurresPin1 = duressPin1;
                info.DurresPin2 = duressPin2;
            }

            info.RawCardData = TcUtility.GetNacRawCardData(packet, ref iLoc);
            info.CardInfo = LookupCardInfo(info.RawCardData, info.UserPin.Length > 0);

            info.LastName = ExtractLastName(info.PanelUserName, info.UserNumber);
            info.FirstName = ExtractFirstName(info.PanelUserName);
            if (string.IsNullOrEmpty(info.PanelUserName))
            {
                info.PanelUserName = TcUtility.BuildPanelUserName(info.FirstName, info.LastName);
            }

            var panelTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_commsConnection.TimezoneId);
            try
            {
                info.StartDate = TcUtility.GetUserDate(packet, ref iLoc);
                if (info.StartDate.HasValue)
                    info.StartDate = TimeZoneInfo.ConvertTimeToUtc(info.StartDate.Value, panelTimeZone);//convert panel time to utc
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse start date for user {info.UserNumber}: {ex.Message}");
            }
            try
            {
                info.EndDate = TcUtility.GetUserDate(packet, ref iLoc);
                if (info.EndDate.HasValue)
                    info.EndDate = TimeZoneInfo.ConvertTimeToUtc(info.EndDate.Value, panelTimeZone);//convert panel time to utc
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse end date for user {info.UserNumber}: {ex.Message}");
            }

            info.UserFlags = TcUtility.GetByte(packet, ref iLoc, 0);//0x01 - late open, + 0x10 - trigger latch relay, 

            return info;
        }

        /// <summary>
        /// Returns everything after the first space-separated word, joined again with single
        /// spaces. A one-word, null or empty name gives an empty string. Runs of spaces leave empty
        /// parts, so 'A  B' gives ' B'.
        /// </summary>
        private string ExtractFirstName(string panelUserName)
        {
            if (!string.IsNullOrEmpty(panelUserName))
            {
                var names = panelUserName.Split(' ');
                if (names.Length > 0)
                {
                    names = names.Skip(1).ToArray();
                    if (names.Length >= 0)
                    {
                        return string.Join(" ", names);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first space-separated word, or USER_ followed by the user number when the
        /// name is null or empty. A name that begins with a space gives an empty last name, because
        /// Split keeps the empty first part.
        /// </summary>
        private string ExtractLastName(string panelUserName, int userNumber)
        {
            if (string.IsNullOrEmpty(panelUserName))
            {
                return $"USER_{userNumber}";
            }

            var names = panelUserName.Split(' ');
            if (names.Length > 0)
            {
                return names[0];
            }

            return $"USER_{userNumber}";
        }

        #endregion

        /// <summary>
        /// For a cardholder linked to a unified access group, the panel's MELLALIO is compared with the
        /// group's MELLALIO on this controller. The cardholder is unlinked if they differ, or if the
        /// group has no MELLALIO or only no access while the panel has a real one. Unlinking replaces
        /// its user MELLALIO maps with copies of the group's other MELLALIO maps plus the panel's MELLALIO, and
        /// raises a removal event. An unlinked cardholder gets the panel's MELLALIO directly.
        /// </summary>
        async Task ProcessUserMellalioAsync(quadavanDbContext context, int mellalioId, CardHolder cardholder)
        {
            // The UAG path runs only when UAGLinked is true. A holder whose UAGId is 0 or null, or
            // who is not linked, goes to AssignUserMELLALIO instead.
            if (cardholder.UAGId != null && cardholder.UAGLinked == true)
            {
                //UAG will take care of linkage
                _logger.LogDebug("This user {0} is assigned to an UAG", cardholder.PanelUserName);
                var mellalioEntity = await context.MELLALIOMaps.Join(context.ControllerAccessGroups, map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio })
                    .Where(x => x.mellalio.ControllerId == _controllerData.Id &&  //this controller and
                              x.map.PrimaryId == cardholder.UAGId && x.map.MapType == MELLALIOMapType.UAG &&   //UAG mellalio
                              x.map.IsDeleted == false)
                    .Select(x => x.mellalio).FirstOrDefaultAsync();
                // Example: the UAG maps MELLALIO 7 on this controller and the panel reports 9, so
                // the holder is unlinked; if the panel reports 7, the link stays. When the UAG has
                // no MELLALIO here, or only the no-access one, any panel value other than -1
                // unlinks the holder, and -1 keeps the link.
                if ((mellalioEntity != null && mellalioId != mellalioEntity.Id) || (IsNoAccessMELLALIO(mellalioEntity) && mellalioId != -1))
                {
                    _logger.LogDebug("This user {0} MELLALIO is modified", cardholder.PanelUserName);
                    cardholder.UAGLinked = false;
                    context.CardHolders.Update(cardholder);

                    var existingMELLALIOMapsOfUserInController = context.MELLALIOMaps.Where(l => l.PrimaryId == cardholder.Id && l.MapType == MELLALIOMapType.User);
                    context.RemoveRange(existingMELLALIOMapsOfUserInController);
                    await context.SaveChangesAsync();
                    //end user remove all the access from MELLALIO map

                    var uag = await context.UnifiedAccessGroups.FirstOrDefaultAsync(x => x.Id == cardholder.UAGId.Value);
                    if (uag != null)
                    {
                        await RaiseCommsErrorEventAsync(EventCode.CHRemovedFromUAG, $"Cardholder: \"{cardholder.FirstName} {cardholder.LastName}\" was removed from UAG: \"{uag.Name}\"");
                    }

                    // Example: the UAG maps MELLALIO 7 here and 12 on another controller, and the
                    // panel reports 9. The holder ends with User maps to 12 and 9.
                    var list = context.MELLALIOMaps.Where(l => l.PrimaryId == cardholder.UAGId && l.MapType == MELLALIOMapType.UAG &&
                        (mellalioEntity == null || mellalioEntity.Id != l.MELLALIOId)).ToList();
                    foreach (var l in list)
                    {
                        await context.MELLALIOMaps.AddAsync(new MELLALIOMap { PrimaryId = cardholder.Id, MapType = MELLALIOMapType.User, MELLALIOId = l.MELLALIOId });
                    }

                    if (mellalioId != -1)
                        await context.MELLALIOMaps.AddAsync(new MELLALIOMap { PrimaryId = cardholder.Id, MapType = MELLALIOMapType.User, MELLALIOId = mellalioId });
                    await context.SaveChangesAsync();
                }
            }
            else//normal user
            {
                // A holder outside a linked UAG gets the panel's MELLALIO directly, and -1 removes
                // the holder's maps on this controller.
                await AssignUserMELLALIO(context, mellalioId, cardholder.Id, checkExist: true);
            }
        }

        /// <summary>
        /// With mellalioId above 0, the user gets exactly that MELLALIO on this controller. A soft-deleted
        /// identical map is revived, or the first existing live map is repointed. With mellalioId 0 or
        /// -1, all user maps on this controller are removed, soft-deleted ones included.
        /// </summary>
        async Task AssignUserMELLALIO(quadavanDbContext context, int mellalioId, int userId, bool checkExist = true)
        {
            if (mellalioId > 0)
            {
                if (checkExist)
                {
                    var existingMELLALIOMap = await context.MELLALIOMaps.FirstOrDefaultAsync(m => m.MELLALIOId == mellalioId && m.PrimaryId == userId &&
                    m.MapType == MELLALIOMapType.User);
                    // An identical live map needs no change; only a soft-deleted identical map is
                    // revived and saved.
                    if (existingMELLALIOMap != null)
                    {
                        if (existingMELLALIOMap.IsDeleted)
                        {
                            existingMELLALIOMap.IsDeleted = false;
                            context.MELLALIOMaps.Update(existingMELLALIOMap);
                            await context.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        // With no identical map, the live User maps of this holder on this
                        // controller are fetched through their access group. If there are none, a
                        // new map is added. Otherwise only the first is repointed to mellalioId
                        // and any others stay as they are.
                        var list = await context.MELLALIOMaps.Join(context.ControllerAccessGroups, map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio })
                            .Where(x => x.mellalio.ControllerId == _controllerData.Id &&  //this controller and
                                      x.map.PrimaryId == userId && x.map.MapType == MELLALIOMapType.User &&   //User MELLALIO
                                      x.map.IsDeleted == false)
                            .Select(x => x.map).ToListAsync();
                        if (list.IsNullOrEmpty())
                        {
                            context.MELLALIOMaps.Add(new MELLALIOMap
                            {
                                MELLALIOId = mellalioId,
                                PrimaryId = userId,
                                MapType = MELLALIOMapType.User
                            });
                        }
                        else
                        {
                            if (mellalioId != list.First().MELLALIOId)
                            {
                                var mellalio = list[0];
                                mellalio.MELLALIOId = mellalioId;
                                context.MELLALIOMaps.Update(mellalio);
                            }
                        }
                        await context.SaveChangesAsync();
                    }
                }
                else
                {
                    // Same steps as the branch above, without first looking for an identical map.
                    var list = await context.MELLALIOMaps.Join(context.ControllerAccessGroups, map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio })
                            .Where(x => x.mellalio.ControllerId == _controllerData.Id &&  //this controller and
                                      x.map.PrimaryId == userId && x.map.MapType == MELLALIOMapType.User &&   //User MELLALIO
                                      x.map.IsDeleted == false)
                            .Select(x => x.map).ToListAsync();
                    if (list.IsNullOrEmpty())
                    {
                        context.MELLALIOMaps.Add(new MELLALIOMap
                        {
                            MELLALIOId = mellalioId,
                            PrimaryId = userId,
                            MapType = MELLALIOMapType.User
                        });
                    }
                    else
                    {
                        if (mellalioId != list.First().MELLALIOId)
                        {
                            var mellalio = list[0];
                            mellalio.MELLALIOId = mellalioId;
                            context.MELLALIOMaps.Update(mellalio);
                        }
                    }
                    await context.SaveChangesAsync();
                }
            }
            else //No Access
            {
                var list = await context.MELLALIOMaps.Join(context.ControllerAccessGroups, map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio })
                            .Where(x => x.mellalio.ControllerId == _controllerData.Id &&  //this controller and
                                      x.map.PrimaryId == userId && x.map.MapType == MELLALIOMapType.User)   //User MELLALIO
                            .Select(x => x.map).ToListAsync();

                if (list.Count > 0)
                {
                    context.RemoveRange(list);
                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// A missing MELLALIO counts as no access.
        /// </summary>
        bool IsNoAccessMELLALIO(ControllerAccessGroup mellalioEntity)
        {
            if (mellalioEntity == null)
            {
                return true;
            }
            // Compared by key with the same no-access combination that CheckAndCreateMELLALIO maps
            // to -1.
            var noAccessMELLALIO = TcUtility.GetPanelAccessGroup(0, 1, 0);
            return mellalioEntity.MELLALIOUniqueKey == noAccessMELLALIO;
        }

        /// <summary>
        /// Null, or data that begin with the zero card pattern, count as no card; the prefix test
        /// also matches longer data that start with that pattern.
        /// </summary>
        bool IsNullCard(string rawData)
        {
            return rawData == null || rawData.StartsWith("0.0.0.0.0.0.0");
        }

        /// <summary>
        /// Static, so a single permit is shared by every instance in the process.
        /// CheckAndCreateCredentialGroupAsync holds it while it looks up, creates or revives a
        /// group, so two retrieves in this process do not run that sequence at the same time.
        /// </summary>
        static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Finds or creates the card holder for one record and returns its id. Matches are tried in
        /// order: a user number with this number on this controller; then credentials with the same
        /// raw card data; then a new CardHolder. The holder's names, tenant, priority and
        /// department are overwritten from the record, its credentials are refreshed or a new one
        /// is added, and its MELLALIO link is set.
        /// </summary>
        async Task<int> CreateOrUpdateUserRecord(UserUploadInfo userInfo)
        {
            int builtUserId = 0;
            CardHolder entity = null;
            var credentialTask = Task.FromResult(await _dbContext.Credentials.Where(x => x.RawData == userInfo.RawCardData).ToListAsync());
            var userNoTask = Task.FromResult(await _dbContext.UserNumbers.Where(x => x.UserNo == userInfo.UserNumber && x.ControllerId == _controllerData.Id).ToListAsync());
            await Task.WhenAll(credentialTask, userNoTask);

            // The holder is looked up by using the user number's CredentialId as the card holder
            // id.
            var userNumber = userNoTask.Result.FirstOrDefault(x => x.UserNo == userInfo.UserNumber);
            if (userNumber != null)
            {
                builtUserId = userNumber.CredentialId ?? 0;
                userInfo.UserId = builtUserId;
                entity = await _dbContext.CardHolders.FirstOrDefaultAsync(x => x.Id == userNumber.CredentialId);
            }
            else
            {
                var cc = await credentialTask;
                if (cc != null && cc.Count > 0)
                {
                    bool isAssigned = false;
                    foreach (var _cc in cc)
                    {
                        // The first credential whose holder exists and has no user number on this
                        // controller yet wins, and that holder becomes this record's user.
                        if (_cc.CardHolderId != null)
                        {
                            var holder = await _dbContext.CardHolders.FirstOrDefaultAsync(x => x.Id == _cc.CardHolderId);
                            if (holder != null)
                            {
                                var userNo = await _dbContext.UserNumbers.FirstOrDefaultAsync(x => x.ControllerId == _controllerData.Id && x.CredentialId == _cc.CardHolderId);
                                if (userNo == null)
                                {
                                    entity = holder;
                                    builtUserId = holder.Id;
                                    userInfo.UserId = builtUserId;
                                    isAssigned = true;
                                    break;
                                }
                            }
                        }
                    }

                    // If every such holder already has a user number here, the holder of the first
                    // credential is reused. A first credential with no holder leaves entity null,
                    // so a new holder is created.
                    if (!isAssigned)
                    {
                        entity = await _dbContext.CardHolders.FirstOrDefaultAsync(x => x.Id == cc[0].CardHolderId);
                        if (entity != null)
                        {
                            builtUserId = entity.Id;
                            userInfo.UserId = builtUserId;
                        }
                    }
                }
            }

            if (entity == null)
            {
                // if userNumber is the same but card number is changed -->We recommend you to Delete the User first then create a new one.

                entity = new CardHolder();
                await _dbContext.CardHolders.AddAsync(entity);
            }

            // CreationTime is reset to the current time on every retrieve, for an existing holder
            // as well as a new one.
            entity.CreationTime = DateTime.Now;
            entity.LastName = userInfo.LastName;
            entity.FirstName = userInfo.FirstName;
            entity.PanelUserName = userInfo.PanelUserName;
            // A null UAGId is stored as 0. ProcessUserMellalioAsync still treats the holder as
            // outside a UAG unless UAGLinked is true.
            if (entity.UAGId == null)
                entity.UAGId = 0;
            entity.TenantId = _controllerData.TenantId;
            var trans = DistributionDataProvider.Instance.GetUserEventTranslation(_controllerData.TenantId);
            // Priority fields come from the tenant's user event translation when one exists;
            // otherwise the holder keeps its current values.
            if (trans != null)
            {
                entity.PriorityLevel = trans.PriorityLevel;
                entity.PriorityMessageId = trans.PriorityMessageId;
            }
            //get all existing credential of the user
            var allUserCredentials = await _dbContext.Credentials.Where(x => x.CardHolderId == builtUserId && !x.CardNumber.StartsWith("0"))
                .OrderBy(x => x.CreationTime).ToListAsync();

            entity.DepartmentId = _departmentId;

            // Saving here gives a new holder its Id. builtUserId then takes that Id for the
            // credential, user number and cache steps below.
            await _dbContext.SaveChangesAsync();
            builtUserId = entity.Id; //update userId to real user number on Panel
            if (allUserCredentials.Count > 0)
            {
                int removeFlag = 0;
                //in case new CD is read and there are already credentials in wms - assign nu to around 1st card in loop
                //if 1st loop is expired/invalid, it will be override by 2nd loop...
                for (int i = 0; i < allUserCredentials.Count; i++)
                {
                    var credential = allUserCredentials[i];
                    int ret = await UpdateUserCredentialAsync(_dbContext, credential, userInfo);
                    if (ret < 0)
                    {
                        _logger.LogError("retrieve user number " + userInfo.UserNumber + " is failed, err= " + ret);
                        removeFlag += 1 << i;
                    }
                }
                if (removeFlag != 0)
                {
                    for (int i = removeFlag.BitCount() - 1; i >= 0; i--)
                    {
                        if (((removeFlag >> i) & 0x01) == 0x01)
                        {
                            allUserCredentials.RemoveAt(i);
                        }
                    }
                }
            }
            // When no credential is left for this holder, a new one is built from the record, and
            // raw data with the zero card pattern are stored as null.
            if (allUserCredentials.Count == 0)
            {
                if (userInfo.RawCardData != null && IsNullCard(userInfo.RawCardData))
                {
                    userInfo.RawCardData = null;
                }

                int ret = await AddNewUserCredentialAsync(_dbContext, builtUserId, userInfo);
                if (ret < 0)
                {
                    _logger.LogError("retrieve user number " + userInfo.UserNumber + " is failed, err= " + ret);
                }
            }

            //create user mellalio
            int mellalioId = CheckAndCreateMELLALIO(userInfo);
            // MELLALIO linkage runs after the credentials are saved and before this user's cache is
            // cleared.
            await ProcessUserMellalioAsync(_dbContext, mellalioId, entity);
            // The holder's cache entry for this controller is cleared after all the saves above.
            await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.WMSUser, _controllerData.Id, builtUserId));

            return builtUserId;
        }

        /// <summary>
        /// Returns true when the credential's group is mapped to another controller and any of
        /// flags, raw data, start date or end date differ from the record. It returns false when
        /// the group is mapped to no other controller, or nothing differs.
        /// </summary>
        bool IsCredentialConflict(quadavanDbContext db, WmsCredential credential, UserUploadInfo userInfo)
        {
            if (db.CustomMaps.Where(map => (int)map.MapType == (int)MappingType.User_CredentialGroup && map.ItemId == credential.CredentialGroupId
                && map.PrimaryId != _controllerData.Id).Any())
            {
                if (credential.Flags != userInfo.UserFlags || credential.RawData != userInfo.RawCardData ||
                    credential.StartDate != userInfo.StartDate || credential.EndDate != userInfo.EndDate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a credential for the holder from the record and saves it together with a user
        /// number on this controller. It returns the row count of the user-number save, or 0 when
        /// no credential group could be resolved; in that case neither row is saved. The holder's
        /// cache entry is cleared either way.
        /// </summary>
        async Task<int> AddNewUserCredentialAsync(quadavanDbContext context, int userId, UserUploadInfo userInfo)
        {
            WmsCredential entity = new WmsCredential();
            entity.CreationTime = DateTime.Now;
            entity.CardHolderId = userId;
            entity.TenantId = _controllerData.TenantId; //update getway wms tenant
            entity.Status = CredentialStatus.Active;
            entity.Flags = userInfo.UserFlags;
            entity.RawData = userInfo.RawCardData;
            entity.SiteCode = userInfo.CardInfo?.SiteCode;
            entity.CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString());
            entity.StartDate = userInfo.StartDate;
            entity.EndDate = userInfo.EndDate;
            entity.Name = userInfo.PanelUserName;

            //a duplicated card or pin code is cleared, the credential is stored anyway
            await ValidateCard(entity, userInfo);
            await ValidatePinCode(userInfo, 0);

            int result = 0;
            //#410: CredentialGroupId must be filled before any credential is saved
            int credGroupId = await CheckAndCreateCredentialGroupAsync(context, userInfo);
            if (credGroupId > 0)
            {
                entity.CredentialGroupId = credGroupId;
                // ValidateCard can give the new credential the Id of an existing unowned or
                // deleted row, and then that row is updated instead of a new one being added.
                if (entity.Id > 0)
                    context.Credentials.Update(entity);
                else
                    context.Credentials.Add(entity);
                // Saved first so that entity.Id is known for the user number row.
                await context.SaveChangesAsync();

                //upsert into user no
                context.UserNumbers.Add(new UserNumber
                {
                    ControllerId = _controllerData.Id,
                    TenantId = _controllerData.TenantId,
                    CredentialId = entity.Id,
                    UserNo = userInfo.UserNumber,
                    PinCode = userInfo.UserPin,
                    DuressCode1 = userInfo.DurresPin1,
                    DuressCode2 = userInfo.DurresPin2
                });
                result = await context.SaveChangesAsync();
            }
            await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.WMSUser, _controllerData.Id, userId));
            return result;
        }

        /// <summary>
        /// The technology value is cast to CardTechnology, and a value that has no enum member
        /// prints as its number.
        /// </summary>
        string GetCredentiaFormatName(int technology)
        {
            CardTechnology tech = (CardTechnology)technology;
            return $"Auto generate {tech}";
        }

        /// <summary>
        /// Returns the group for the record's card. It uses CardInfo's group when that id is above
        /// 0, and otherwise a group with the same technology. A missing group is created and a
        /// soft-deleted one is revived with its fields reset; either way it is then assigned to
        /// this controller. A null CardInfo means technology 0 and bit length 0, and the result is
        /// 0 if the new group is not saved.
        /// </summary>
        async Task<int> CheckAndCreateCredentialGroupAsync(quadavanDbContext context, UserUploadInfo userInfo)
        {
            int credGroupId = 0;
            // Wait blocks the calling thread until the static semaphore is free, and the finally
            // block releases it even when a database call throws.
            _semaphoreSlim.Wait();
            try
            {
                if (userInfo.CardInfo != null && userInfo.CardInfo.CredentialGroupId > 0)
                {
                    credGroupId = userInfo.CardInfo.CredentialGroupId;
                }
                else
                {
                    int matchType = userInfo.CardInfo?.Technology ?? 0;
                    int cardBitLength = userInfo.CardInfo?.BitLength ?? 0;
                    // Ordering by IsDeleted puts false first, so a live group is chosen over a
                    // soft-deleted one with the same technology.
                    var credentialGroup = await context.CredentialGroups.Where(credgrp => credgrp.Technology == matchType)
                        .OrderBy(credgrp => credgrp.IsDeleted).FirstOrDefaultAsync();
                    credGroupId = credentialGroup?.Id ?? 0;
                    if (credGroupId == 0)//not found -> create
                    {
                        CredentialGroup credGrp = new CredentialGroup()
                        {
                            BitLength = cardBitLength,
                            Technology = matchType,
                            TenantId = _controllerData.TenantId,
                            Type = ControllerCredentialType.None,
                            Name = GetCredentiaFormatName(matchType)
                        };
                        context.CredentialGroups.Add(credGrp);
                        if (await context.SaveChangesAsync() > 0)
                        {
                            credGroupId = credGrp.Id;
                            _logger.LogInformation("Added new credential group");
                        }
                    }
                    else if (credentialGroup.IsDeleted)
                    {

                        credentialGroup.IsDeleted = false;
                        credentialGroup.BitLength = cardBitLength;
                        credentialGroup.Technology = matchType;
                        credentialGroup.TenantId = _controllerData.TenantId;
                        credentialGroup.Type = ControllerCredentialType.None;
                        credentialGroup.Name = GetCredentiaFormatName(matchType);
                        context.CredentialGroups.Update(credentialGroup);
                        await context.SaveChangesAsync();
                    }

                    if (credGroupId > 0)
                    {
                        await CheckAndAssignCredentialGroup(context, credGroupId);
                    }
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
            return credGroupId;
        }

        /// <summary>
        /// Adds the controller-to-group map once. The group is cached as assigned, except a group of
        /// 26, 27 or 32 bits when a cached group already has that length, so LookupCardInfo sees one
        /// group per such bit length. Groups not cached are checked against the database on each call.
        /// </summary>
        async Task CheckAndAssignCredentialGroup(quadavanDbContext context, int credGroupId)
        {
            if (!_assingedFormats.ContainsKey(credGroupId))
            {
                // The map is only added to the context here; the SaveChangesAsync further down
                // writes it.
                if (!context.CustomMaps.Any(x => (int)x.MapType == (int)MappingType.User_CredentialGroup && x.PrimaryId == _controllerData.Id
                    && x.ItemId == credGroupId))
                {
                    context.CustomMaps.Add(new CustomMap
                    {
                        MapType = MappingType.User_CredentialGroup,
                        PrimaryId = _controllerData.Id,
                        ItemId = credGroupId,
                        TenantId = _controllerData.TenantId
                    });
                }
                var cg = await context.CredentialGroups.FirstOrDefaultAsync(x => x.Id == credGroupId);
                if (cg != null && (!IsNoParityBitLength(cg.BitLength) || !_assingedFormats.Any(x => x.Value.BitLength == cg.BitLength)))
                {
                    _assingedFormats[cg.Id] = cg;
                }
                await context.SaveChangesAsync();
                _logger.LogInformation($"Assigned credential group {credGroupId} to controller {_controllerData.Id}");
            }
        }

        /// <summary>
        /// Bit lengths that LookupCardInfo and CheckAndAssignCredentialGroup match by length
        /// instead of by technology.
        /// </summary>
        bool IsNoParityBitLength(int bitLength)
        {
            return bitLength == 26 || bitLength == 27 || bitLength == 32;
        }

        /// <summary>
        /// This method makes sure the user is updated if the user has changed
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entity"></param>
        /// <param name="userUploadInfo"></param>
        /// <returns></returns>
        async Task UpdateUserDataAsync(quadavanDbContext context, CardHolder entity, UserUploadInfo userUploadInfo)
        {
            // Saves only when SetEmailWebPasswordInfo or the name step changed something. A panel
            // name is copied only when the holder has none, and copying it also clears the
            // holder's panel-name cache entry.
            bool updateChange = await SetEmailWebPasswordInfo(context, entity, userUploadInfo);
            if (!string.IsNullOrEmpty(userUploadInfo.PanelUserName) && string.IsNullOrEmpty(entity.PanelUserName))
            {
                //update ThinClient PanelUserName from "user[Id]" to from Panel
                entity.PanelUserName = userUploadInfo.PanelUserName;
                updateChange = true;
                await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.WMSUserPanelName, 0, entity.Id));
            }
            if (updateChange)
            {
                context.CardHolders.Update(entity);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Copies the web password whenever it differs, so a record without one clears a stored
        /// password. An email is taken only when no other live holder uses it; on a clash the
        /// stored email stays, a warning is logged and an event is raised. Returns whether the
        /// holder changed.
        /// </summary>
        async Task<bool> SetEmailWebPasswordInfo(quadavanDbContext context, CardHolder entity, UserUploadInfo userUploadInfo)
        {
            bool updateChange = false;
            //#845: Update WebPassword
            if (entity.WebPassword != userUploadInfo.WebPassword)
            {
                entity.WebPassword = userUploadInfo.WebPassword;
                updateChange = true;
            }

            if (!string.IsNullOrEmpty(userUploadInfo.Email))
            {
                if (context.CardHolders.Any(c => c.Email == userUploadInfo.Email && c.Id != entity.Id && !c.IsDeleted))
                {
                    // email exist. Log comm error.
                    _logger.LogWarning($"User email conflict {userUploadInfo.UserNumber}");
                    await RaiseCommsErrorEventAsync(EventCode.RetrieveUserEmailConflict, $"[Cardholder: \"{entity.FirstName} {entity.LastName}\", Email: \"{userUploadInfo.Email}\"]");
                    _forceDownload = true;
                }
                else
                {
                    entity.Email = userUploadInfo.Email;
                    updateChange = true;
                }
            }
            return updateChange;
        }
        #endregion
    }
}
