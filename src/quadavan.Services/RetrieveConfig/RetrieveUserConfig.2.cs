/*
 * Reads user records from a panel in numbered ranges and stores each one in the database as a
 * credential, a user number, a credential group and a controller access group. The base class
 * drives the retrieval; this class builds the range request for NAC models, reads record numbers
 * from replies, and receives each record through StoreRecord, which parses it by model and hands
 * it to CreateOrUpdateUserRecord. That path checks for card and PIN clashes, finds or creates a
 * credential group and links it to the controller, then maps the cardholder to an access group
 * keyed by the record's door, alarm and floor groups. Per-instance caches of access groups and
 * assigned credential groups carry over from one record to the next, and a static semaphore makes
 * credential group creation run one at a time. When a run fails part way, ExecuteCommandAsync asks
 * for a new retrieval that starts after the last stored user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using UidHelper = quadavan.ServiceCommon.Helpers.UidHelper;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Controller)]
    internal class RetrieveUserConfig : RetrieveDoubleByteConfig
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process: only one
        /// CheckAndCreateCredentialGroupAsync body runs at a time, which keeps two retrievals from
        /// both creating a group for the same technology.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        readonly int BulkQuantity = 1000;
        /// <summary>
        /// Maps a panel access group key from TcUtility.GetPanelAccessGroup to a
        /// ControllerAccessGroup id for this controller. It lets CheckAndCreateMELLALIO skip the
        /// database for keys it has already seen or created during this run.
        /// </summary>
        private ConcurrentDictionary<long, int> _cachedCAGs;
        /// <summary>
        /// Record number of the last user that StoreRecord saved without an exception.
        /// ExecuteCommandAsync uses it to choose where a follow-up retrieval starts.
        /// </summary>
        private int _lastProccessedUser;
        private int _departmentId = 1;
        /// <summary>
        /// Credential groups linked to this controller, keyed by group id.
        /// CheckAndAssignCredentialGroup fills it, and LookupCardInfo reads it to choose a card
        /// format and a group for each record.
        /// </summary>
        private ConcurrentDictionary<int, CredentialGroup> _assingedFormats;
        /// <summary>
        /// Set to true whenever a card, PIN or email clash causes panel data to be dropped or left
        /// unapplied.
        /// </summary>
        private bool _forceDownload;

        public RetrieveUserConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            // Selects the user-data read for the base class's retrieval requests.
            _header = Header.ReadUserData;
            _cachedCAGs = new ConcurrentDictionary<long, int>();
            _assingedFormats = new ConcurrentDictionary<int, CredentialGroup>();
        }

        public override async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            await base.SetParameterAsync(msg);
        }

        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            // NAC models carry record numbers in three bytes, so they need their own request
            // layout; other models use the base class payload.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                // Two fixed bytes come first, then start and end as three bytes each, lowest byte
                // first. Example: start 70000 (0x011170) is sent as 0x70, 0x11, 0x01. Any bits
                // above 24 are dropped by the casts.
                return new List<byte>()
                {
                    0xA3, 5, (byte)start, (byte)(start >> 8), (byte) (start >> 16),
                    (byte)end, (byte)(end >> 8), (byte) (end >> 16),
                };
            }
            return base.BuildRetrievePayload(start, end);
        }
        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number is read from a different offset and width depending on the model,
            // matching the two request layouts in BuildRetrievePayload.
            if (TcUtility.IsNACModel(_controllerData.Model))
            {
                var index = 3;
                // The 16-bit part is read at offset 3 and the index moves past it, so the next
                // read takes the byte that supplies bits 16 to 23.
                var recordNoL = TcUtility.GetUInt16(packet, ref index);
                var recordNoH = TcUtility.GetByte(packet, ref index);
                // Example: low part 4464 and high byte 1 give 4464 + 65536 = 70000.
                return recordNoL + (recordNoH << 16);
            }
            // Non-NAC replies hold a 16-bit record number at offset 2, so numbers above 65535
            // cannot appear.
            return TcUtility.GetUInt16(packet, 2);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // The base class runs the retrieval loop and calls StoreRecord once per record;
            // failures are dealt with below only when at least one user was stored beyond the
            // start.
            var errorCode = await base.ExecuteCommandAsync();
            if (errorCode != ErrorCode.Success)
            {
                var lastUseridL = UidHelper.GetDeviceNumber(_msg.StartUid);
                // The error stands when nothing was stored past the starting user number. Example:
                // start 1 and last stored 0 returns the base error unchanged.
                if (_lastProccessedUser > lastUseridL)
                {
                    var lastUseridH = 0;
                    // With no end UID, lastUseridH stays 0, so any progress past the start counts
                    // as success.
                    if (!string.IsNullOrEmpty(_msg.EndUid))
                    {
                        lastUseridH = UidHelper.GetDeviceNumber(_msg.EndUid);
                    }

                    // Example: start 1, end 500, failure after user 120 is stored. A new request
                    // covers 121 through the original end UID, and NeddRetrieve is returned. If
                    // user 500 or later had already been stored, Success is returned instead.
                    if (_lastProccessedUser < lastUseridH)
                    {
                        await PanelCommsServiceClient.RetrieveConfigRequestAsync(UidHelper.BuildDeviceUid(DeviceType.Controller, _controllerData.Id, _lastProccessedUser + 1), _msg.EndUid);
                        errorCode = ErrorCode.NeddRetrieve;
                    }
                    else
                    {
                        errorCode = ErrorCode.Success;
                    }
                }
            }

            return errorCode;
        }

        protected override Task<ErrorCode> RetrieveEntityName(Header header)
        {
            // The separate name read is skipped, and the base flow carries on as if it had
            // succeeded. Names arrive inside each user record, where ParseUserInfo reads them.
            return Task.FromResult(ErrorCode.Success);
        }

        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            _logger.LogDebug("Storing user record {recordNo} begin", recordNo);
            // NAC models use a different field layout and widths, so each model family has its own
            // parser.
            var userInfo = TcUtility.IsNACModel(_controllerData.Model) ? ParseNacUserInfo(packet) : ParseUserInfo(packet);
            await CreateOrUpdateUserRecord(userInfo);
            // Updated only after the record is saved. An exception from CreateOrUpdateUserRecord
            // leaves it at the previous user, so a follow-up retrieval starts again at the record
            // that failed.
            _lastProccessedUser = recordNo;
            _logger.LogDebug("Storing user record {recordNo} end", recordNo);
        }

        protected Task RaiseCommsErrorEventAsync(EventCode eventCode, string reason = null)
        {
            // The event is attributed to a server device UID that carries the controller id, not
            // to the controller UID itself.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Server, 0, _controllerData.Id);
            var evt = new EventCosInfo();
            evt.DeviceUid = deviceUid;
            evt.EventCode = eventCode;
            evt.ControllerId = _controllerData.Id;
            evt.RegionId = _controllerData.RegionId;
            evt.EventInfoData = new EventInfoData();
            evt.EventInfoData.OtherInfo = reason;
            return EventServiceClient.RaiseEventAsync(evt);
        }

        /// <summary>
        /// Returns false when the card's raw data already belongs to another credential that is not
        /// deleted. In that case the card is blanked on both the credential and the parsed record,
        /// a conflict event is raised, and the panel is flagged for download.
        /// </summary>
        private async Task<bool> ValidateCard(WmsCredential credential, UserUploadInfo userInfo)
        {
            if (!string.IsNullOrEmpty(credential.RawData))
            {
                // A new credential (Id 0) clashes with any credential holding the same raw data;
                // an existing one clashes only with a credential that has a different id. Raw data
                // equal to the null-card string never clashes.
                var conflictCred = await _dbContext.Credentials.FirstOrDefaultAsync(c => c.RawData == credential.RawData && credential.RawData != "0.0.0.0.0.0.0" &&
                        ((credential.Id > 0 && c.Id != credential.Id) || credential.Id == 0));
                //if cred conflict exists and is not deleted then we set conflicting card to null (not dealt with)
                if (conflictCred != null)
                {
                    if (conflictCred.IsDeleted)
                    {
                        // when conflicting card is deleted, we just update it with the record
                        if (credential.Id == 0)
                        {
                            credential.Id = conflictCred.Id;
                            credential.IsDeleted = false;
                        }
                    }
                    else
                    {
                        // The card is replaced by the null-card string, so the credential can
                        // still be stored without the duplicate card.
                        credential.RawData = "0.0.0.0.0.0.0";
                        if (userInfo.CardInfo != null)
                        {
                            userInfo.CardInfo.Technology = (int)CardTechnology.NotDefined;
                        }
                        await RaiseCommsErrorEventAsync(EventCode.UserCardConflict, $"Retrieve user {userInfo.UserNumber} failed Card duplicate {credential.RawData}");
                        _forceDownload = true;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the encrypted PIN against the PIN and both duress codes of every other user
        /// number on this controller. On a match all three PIN fields of the record are cleared, so
        /// the user is stored without a PIN, a conflict event is raised, and the panel is flagged
        /// for download.
        /// </summary>
        private async Task<bool> ValidatePinCode(UserUploadInfo userInfo, int credentialId)
        {
            var pinValid = true;
            var encryptedPin = userInfo.UserPin;
            if (!string.IsNullOrEmpty(encryptedPin))
            {
                // Rows that belong to the credential being saved are excluded, so re-reading a
                // user who still has the same PIN does not clash with itself. Callers pass 0 for
                // new credentials, which makes every row on this controller a candidate.
                var conflictPin = await _dbContext.UserNumbers.FirstOrDefaultAsync(x => x.CredentialId != credentialId && x.ControllerId == _controllerData.Id &&
                (x.PinCode == encryptedPin || x.DuressCode1 == encryptedPin || x.DuressCode2 == encryptedPin));

                if (conflictPin != null)
                {
                    pinValid = false;
                    userInfo.UserPin = null;
                    userInfo.DurresPin1 = null;
                    userInfo.DurresPin2 = null;
                    _forceDownload = true;
                    await RaiseCommsErrorEventAsync(EventCode.UserCardConflict, $"Retrieve user {userInfo.UserNumber} failed PIN duplicate");
                }
            }

            return pinValid;
        }

        /// <summary>
        /// Returns the id of the ControllerAccessGroup for the record's door, alarm and floor
        /// groups, creating it if needed, or -1 when the combination means no access. It works on
        /// the shared _dbContext and saves synchronously, so the new id is available before the
        /// cardholder mapping is written.
        /// </summary>
        private int CheckAndCreateMELLALIO(UserUploadInfo userInfo)
        {
            // The no-access key uses alarm group 1. ParseUserInfo adds 1 to the panel's alarm
            // byte, so a record with door 0, alarm byte 0 and floor 0 produces this key and gets
            // -1.
            long noAccessPAG = TcUtility.GetPanelAccessGroup(0, 1, 0);
            var mellalioKey = TcUtility.GetPanelAccessGroup(userInfo.DoorGroup, userInfo.AlarmGroup, userInfo.FloorGroup);
            if (mellalioKey == noAccessPAG)
            {
                return -1;
            }
            if (_cachedCAGs.ContainsKey(mellalioKey))
            {
                _logger.LogDebug("MELLALIO is already exist {0}.............", mellalioKey);
                return _cachedCAGs[mellalioKey];
            }
            var mellalioId = -1;
            var mellalio = _dbContext.ControllerAccessGroups.FirstOrDefault(x => x.MELLALIOUniqueKey == mellalioKey && x.ControllerId == _controllerData.Id);
            if (mellalio == null)
            {
                // The name lists only the non-zero groups, joined with '+'. Examples: door 3,
                // alarm 2, floor 0 gives "DG3+AG2"; door 0, alarm 1, floor 5 gives "AG1+FG5".
                var name = userInfo.DoorGroup == 0 ? string.Empty : $"DG{userInfo.DoorGroup}";
                if (userInfo.AlarmGroup > 0)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        name += $"AG{userInfo.AlarmGroup}";
                    }
                    else
                    {
                        name += $"+AG{userInfo.AlarmGroup}";
                    }
                }

                if (userInfo.FloorGroup > 0)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        name += $"FG{userInfo.FloorGroup}";
                    }
                    else
                    {
                        name += $"+FG{userInfo.FloorGroup}";
                    }
                }

                var newMellalio = new ControllerAccessGroup
                {
                    MELLALIOUniqueKey = mellalioKey,
                    AlarmGroupNo = userInfo.AlarmGroup,
                    DoorGroupNo = userInfo.DoorGroup,
                    FloorGroupNo = userInfo.FloorGroup,
                    ControllerId = _controllerData.Id,
                    TenantId = _controllerData.TenantId,
                    CreationTime = DateTime.Now,
                    RegionId = _controllerData.FirstAllowedRegionId,
                    Name = name,
                };
                _dbContext.Add(newMellalio);
                _dbContext.SaveChanges();
                mellalioId = newMellalio.Id;
                // Cached after the save so later records with the same combination reuse the new
                // id without querying.
                _cachedCAGs[mellalioKey] = mellalioId;
            }
            else
            {
                mellalioId = mellalio.Id;
                _cachedCAGs[mellalioKey] = mellalioId;
            }

            return mellalioId;
        }

        /// <summary>
        /// Copies the panel record onto an existing credential and saves it together with the
        /// controller's user number row. Returns the SaveChangesAsync count, or -1 without saving
        /// when ValidateCard finds a card clash.
        /// </summary>
        private async Task<int> UpdateUserCredentialAsync(quadavanDbContext context, WmsCredential credential, UserUploadInfo userInfo)
        {
            credential.Status = CredentialStatus.Valid;
            credential.Flags = userInfo.UserFlags;
            credential.SiteCode = userInfo.CardInfo?.SiteCode;
            credential.CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString());
            credential.StartDate = userInfo.StartDate;
            credential.EndDate = userInfo.EndDate;

            // Compared before RawData is overwritten. A changed card needs its credential group
            // worked out again; an unchanged card keeps its current group.
            var cardChanged = credential.RawData != userInfo.RawCardData;
            credential.RawData = userInfo.RawCardData;
            // The card is checked before the PIN and the group, because ValidateCard may blank the
            // card and return false, which skips every later step.
            if (await ValidateCard(credential, userInfo))
            {
                await ValidatePinCode(userInfo, credential.Id);
                if (cardChanged)
                {
                    var credGrpId = await CheckAndCreateCredentialGroupAsync(context, userInfo);
                    if (credGrpId > 0)
                    {
                        credential.CredentialGroupId = credGrpId;
                    }
                }
                else
                {
                    // Even with an unchanged card, the credential's group must be linked to this
                    // controller and cached so that LookupCardInfo can use it for later records.
                    await CheckAndAssignCredentialGroup(context, credential.CredentialGroupId);
                }
                context.Credentials.Update(credential);
                // User numbers are per controller, so the lookup is by credential and this
                // controller; a missing row is created rather than left absent.
                var userNumber = await context.UserNumbers.FirstOrDefaultAsync(x => x.CredentialId == credential.Id && x.ControllerId == _controllerData.Id);
                if (userNumber != null)
                {
                    userNumber.UserNo = userInfo.UserNumber;
                    userNumber.PinCode = userInfo.UserPin;
                    userNumber.DuressCode1 = userInfo.DurresPin1;
                    userNumber.DuressCode2 = userInfo.DurresPin2;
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

            return -1;
        }

        /// <summary>
        /// Decodes raw card data into site code, card number and technology, preferring a format
        /// whose technology or bit length matches a credential group already assigned to this
        /// controller. Returns null when no format matches, and otherwise the result of the last
        /// format it tried, which may have technology NotDefined.
        /// </summary>
        private CardInfo LookupCardInfo(string rawCardData)
        {
            CardInfo cardInfo = null;
            var matchedSuppFormats = CachedManager.Instance.GetAllMatchedCardFormats(rawCardData);
            if (!matchedSuppFormats.IsNullOrEmpty())
            {
                SupportFormat suppFormat = null;
                foreach (var format in matchedSuppFormats)
                {
                    // The first matching format whose technology appears among the assigned groups
                    // wins, and the list is narrowed to that format alone.
                    if (_assingedFormats.Values.FirstOrDefault(x => x.Technology == format.Technology) != null)
                    {
                        suppFormat = format;
                        break;
                    }
                }
                if (suppFormat != null)
                {
                    matchedSuppFormats.Clear();
                    matchedSuppFormats.Add(suppFormat);
                }
                foreach (var format in matchedSuppFormats)
                {
                    // Formats are tried in order until one decodes to a defined technology; the
                    // loop stops at that format whether or not a group is found for it.
                    cardInfo = CardFormatHelper.CalcSitecodeCardNumber(rawCardData, format);
                    if (cardInfo.Technology != (int)CardTechnology.NotDefined)
                    {
                        // For 26, 27 and 32-bit formats the group is chosen by bit length, because
                        // several of those lengths can share a technology. Other formats are
                        // matched by technology alone.
                        if (IsNoParityBitLength(format.Bits))
                        {
                            var credGroup = _assingedFormats.FirstOrDefault(x => x.Value.BitLength == format.Bits);
                            // FirstOrDefault on the dictionary returns a pair with a null Value
                            // when nothing matches. The card info is then left with no group id,
                            // and CheckAndCreateCredentialGroupAsync looks one up.
                            if (credGroup.Value == null)
                            {
                                break;
                            }
                            cardInfo.CredentialGroupId = credGroup.Key;
                            break;
                        }
                        else
                        {
                            var credGroup = _assingedFormats.FirstOrDefault(x => x.Value.Technology == format.Technology);
                            if (credGroup.Value == null)
                            {
                                break;
                            }
                            cardInfo.CredentialGroupId = credGroup.Key;
                            break;
                        }
                    }
                }
            }
            return cardInfo;
        }

        /// <summary>
        /// Parses a non-NAC user record. From offset 4 the fields are: door, floor, alarm and flags
        /// bytes; a BCD PIN; raw card data; an optional 16-byte name; start and end dates; and for
        /// Axiom version 200 or later, an email and web password block.
        /// </summary>
        private UserUploadInfo ParseUserInfo(byte[] packet)
        {
            var userInfo = new UserUploadInfo();
            userInfo.UserNumber = GetCurrentRecord(packet);
            var index = 4;
            userInfo.DoorGroup = TcUtility.GetByte(packet, ref index);
            userInfo.FloorGroup = TcUtility.GetByte(packet, ref index);
            // The panel's alarm group number is one lower than the stored value; for example, byte
            // 0 is stored as alarm group 1.
            userInfo.AlarmGroup = TcUtility.GetByte(packet, ref index) + 1;
            userInfo.UserFlags = TcUtility.GetByte(packet, ref index);
            userInfo.UserPin = TcUtility.GetBCDPin(packet, ref index);
            if (userInfo.UserPin.Length > 0)
            {
                // The duress codes are derived from the plain PIN before it is replaced by its
                // encrypted form, because the later steps only see the encrypted value.
                var pins = CryptoPrivate.GetDuressPinCodes(userInfo.UserPin);
                userInfo.UserPin = CryptoPrivate.EncryptCredential(userInfo.UserPin);
                userInfo.DurresPin1 = pins.Item1;
                userInfo.DurresPin2 = pins.Item2;
            }

            userInfo.RawCardData = TcUtility.GetRawCardData(packet, ref index);
            userInfo.CardInfo = LookupCardInfo(userInfo.RawCardData);
            // The name is read only when at least 16 bytes remain; otherwise the date reads start
            // at the same index.
            if (packet.Length >= (index + 16))
            {
                userInfo.PanelUserName = TcUtility.GetName(packet, index, 16);
                index += 16;
            }
            // The name is split into last and first names here. When it is empty, a name is
            // rebuilt from the generated last name, so every stored user has a panel name.
            userInfo.LastName = ExtractLastName(userInfo.PanelUserName, userInfo.UserNumber);
            userInfo.FirstName = ExtractFirstName(userInfo.PanelUserName);
            if (string.IsNullOrEmpty(userInfo.PanelUserName))
            {
                userInfo.PanelUserName = TcUtility.BuildPanelUserName(userInfo.FirstName, userInfo.LastName);
            }
            // The panel's dates are in the connection's time zone and are stored as UTC. The zone
            // lookup sits outside the try blocks, so only date parsing and conversion failures are
            // logged and skipped.
            var commsTimezone = System.TimeZoneInfo.FindSystemTimeZoneById(_commsConnection.TimezoneId);
            try
            {
                // A failed date leaves that field null and parsing goes on with the next field.
                userInfo.StartDate = TcUtility.GetUserDate(packet, ref index);
                if (userInfo.StartDate != null)
                {
                    userInfo.StartDate = TimeZoneInfo.ConvertTimeToUtc(userInfo.StartDate.Value, commsTimezone);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse start date for user {userInfo.UserNumber}: {ex.Message}");
            }

            try
            {
                userInfo.EndDate = TcUtility.GetUserDate(packet, ref index);
                if (userInfo.EndDate != null)
                {
                    userInfo.EndDate = TimeZoneInfo.ConvertTimeToUtc(userInfo.EndDate.Value, commsTimezone);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse end date for user {userInfo.UserNumber}: {ex.Message}");
            }
            if (_controllerData.Model == PanelModel.Axiom && _controllerData.VersionNumber >= 200)
            {
                // Email is length-prefixed; a length of 0 leaves Email null, and
                // CreateOrUpdateUserRecord then skips the email and cardholder data update.
                var len = TcUtility.GetByte(packet, ref index);
                if (len > 0)
                {
                    userInfo.Email = TcUtility.GetName(packet, index, len);
                    index += len;
                }
                // One byte between the email and the web password flag is skipped.
                index++;
                var LENGTH_WEB_PWORD = 48;
                var active = TcUtility.GetByte(packet, ref index);
                // The 48-byte web password is kept only when its flag is 1 and all 48 bytes are
                // present, and it is stored as Base64 text.
                if (active == 1 && index + LENGTH_WEB_PWORD <= packet.Length)
                {
                    try
                    {
                        userInfo.WebPassword = Convert.ToBase64String(packet, index, LENGTH_WEB_PWORD);
                        index += LENGTH_WEB_PWORD;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to web password for user {userInfo.UserNumber}: {ex.Message}");
                    }
                }
            }
            return userInfo;
        }

        /// <summary>
        /// Parses a NAC user record. The record number fills offsets 3 to 5; from offset 6 come
        /// 16-bit door and floor groups, an alarm byte with no adjustment, a NAC PIN, raw card
        /// data, start and end dates, and finally the flags byte.
        /// </summary>
        private UserUploadInfo ParseNacUserInfo(byte[] packet)
        {
            var userInfo = new UserUploadInfo();
            userInfo.UserNumber = GetCurrentRecord(packet);
            var index = 6;
            userInfo.DoorGroup = TcUtility.GetUInt16(packet, ref index);
            userInfo.FloorGroup = TcUtility.GetUInt16(packet, ref index);
            userInfo.AlarmGroup = TcUtility.GetByte(packet, ref index);
            userInfo.UserPin = TcUtility.GetNacBCDPin(packet, ref index);
            if (userInfo.UserPin.Length > 0)
            {
                var pins = CryptoPrivate.GetDuressPinCodes(userInfo.UserPin);
                userInfo.UserPin = CryptoPrivate.EncryptCredential(userInfo.UserPin);
                userInfo.DurresPin1 = pins.Item1;
                userInfo.DurresPin2 = pins.Item2;
            }
            userInfo.RawCardData = TcUtility.GetNacRawCardData(packet, ref index);
            userInfo.CardInfo = LookupCardInfo(userInfo.RawCardData);
            // The NAC layout holds no name, so PanelUserName is null here: every NAC user gets
            // last name USER_ followed by the user number and an empty first name.
            userInfo.LastName = ExtractLastName(userInfo.PanelUserName, userInfo.UserNumber);
            userInfo.FirstName = ExtractFirstName(userInfo.PanelUserName);
            if (string.IsNullOrEmpty(userInfo.PanelUserName))
            {
                userInfo.PanelUserName = TcUtility.BuildPanelUserName(userInfo.FirstName, userInfo.LastName);
            }
            var commsTimezone = System.TimeZoneInfo.FindSystemTimeZoneById(_commsConnection.TimezoneId);
            try
            {
                userInfo.StartDate = TcUtility.GetUserDate(packet, ref index);
                if (userInfo.StartDate != null)
                {
                    userInfo.StartDate = TimeZoneInfo.ConvertTimeToUtc(userInfo.StartDate.Value, commsTimezone);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse start date for user {userInfo.UserNumber}: {ex.Message}");
            }

            try
            {
                userInfo.EndDate = TcUtility.GetUserDate(packet, ref index);
                if (userInfo.EndDate != null)
                {
                    userInfo.EndDate = TimeZoneInfo.ConvertTimeToUtc(userInfo.EndDate.Value, commsTimezone);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse end date for user {userInfo.UserNumber}: {ex.Message}");
            }
            // Flags come last in the NAC layout, after both dates, so they are read from wherever
            // the date reads leave the index.
            userInfo.UserFlags = TcUtility.GetByte(packet, ref index);
            return userInfo;
        }

        /// <summary>
        /// Everything after the first space-separated token is the first name. Example: "SMITH JOHN
        /// PAUL" gives "JOHN PAUL"; a single token or an empty name gives an empty string. Repeated
        /// spaces leave empty chunks, so "SMITH  JOHN" gives " JOHN".
        /// </summary>
        private string ExtractFirstName(string panelUserName)
        {
            if (!string.IsNullOrEmpty(panelUserName))
            {
                var nameChunks = panelUserName.Split(' ');
                if (nameChunks.Length > 0)
                {
                    nameChunks = nameChunks.Skip(1).ToArray();
                    if (nameChunks.Length > 0)
                    {
                        return string.Join(" ", nameChunks);
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The first space-separated token is the last name. Example: "SMITH JOHN" gives "SMITH"; a
        /// null or empty name gives a placeholder such as USER_42 for user 42.
        /// </summary>
        private string ExtractLastName(string panelUserName, int userNumber)
        {
            if (string.IsNullOrEmpty(panelUserName))
            {
                return $"USER_{userNumber}";
            }
            var nameChunks = panelUserName.Split(' ');
            if (nameChunks.Length > 0)
            {
                return nameChunks[0];
            }

            return $"USER_{userNumber}";
        }

        /// <summary>
        /// Reconciles an existing cardholder's access group with the one the panel reports. A
        /// cardholder who is not in a UAG is mapped directly. For one linked to a UAG, the link is
        /// kept while the panel agrees with the UAG's group on this controller, and broken when it
        /// does not.
        /// </summary>
        private async Task ProcessUserMellalioAsync(quadavanDbContext context, int mellalioId, CardHolder cardholder)
        {
            if (cardholder.UAGId != null && cardholder.UAGLinked == true)
            {
                _logger.LogDebug("This user {0} is assigned to an UAG", cardholder.PanelUserName);
                // Finds the live access group that the cardholder's UAG maps to on this
                // controller, or null when it has none here.
                var mellalioEntity = await context.MELLALIOMaps.Join(context.ControllerAccessGroups,
                    map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio }).Where(m =>
                    m.mellalio.ControllerId == _controllerData.Id && m.map.PrimaryId == cardholder.UAGId && m.map.MapType == MELLALIOMapType.UAG && m.map.IsDeleted == false).Select(query => query.mellalio).FirstOrDefaultAsync();
                // Example: the UAG maps to group 7 here and the panel reports 9, so the user is
                // unlinked. It is also unlinked when the UAG gives no access here but the panel
                // reports a real group. When both mean no access (-1), nothing changes.
                if ((mellalioEntity != null && mellalioId != mellalioEntity.Id) || (IsNoAccessMELLALIO(mellalioEntity) && mellalioId != -1))
                {
                    _logger.LogDebug("This user {0} MELLALIO is modified", cardholder.PanelUserName);
                    cardholder.UAGLinked = false;
                    context.CardHolders.Update(cardholder);
                    // Removes every direct cardholder map, on all controllers, before rebuilding
                    // them from the UAG.
                    var maps = context.MELLALIOMaps.Where(l => l.PrimaryId == cardholder.Id && l.MapType == MELLALIOMapType.CardHolder);
                    context.RemoveRange(maps);
                    await context.SaveChangesAsync();
                    var uag = await context.UnifiedAccessGroups.FirstOrDefaultAsync(x => x.Id == cardholder.UAGId);
                    if (uag != null)
                    {
                        await RaiseCommsErrorEventAsync(EventCode.UserRemovedFromUAGAlert, $"Cardholder: \"{cardholder.FirstName} {cardholder.LastName}\" was removed from UAG: \"{uag.Name}\"");
                    }
                    // The UAG's maps are copied as direct maps, except the one for this
                    // controller's disagreeing group. The cardholder keeps its access elsewhere
                    // and gets the panel's group below.
                    var uagMaps = context.MELLALIOMaps.Where(l => l.PrimaryId == cardholder.UAGId && l.MapType == MELLALIOMapType.UAG && (mellalioEntity == null || l.MELLALIOId != mellalioEntity.Id)).ToList();
                    foreach (var map in uagMaps)
                    {
                        await context.MELLALIOMaps.AddAsync(new MELLALIOMap { PrimaryId = cardholder.Id, MapType = MELLALIOMapType.CardHolder, MELLALIOId = map.MELLALIOId });
                    }

                    if (mellalioId != -1)
                    {
                        await context.MELLALIOMaps.AddAsync(new MELLALIOMap { PrimaryId = cardholder.Id, MapType = MELLALIOMapType.CardHolder, MELLALIOId = mellalioId });
                    }
                    await context.SaveChangesAsync();
                }
            }
            else
            {
                await AssignUserMELLALIO(context, mellalioId, cardholder.Id);
            }
        }

        /// <summary>
        /// A missing group counts as no access, the same as a group whose key is the door 0, alarm
        /// 1, floor 0 combination.
        /// </summary>
        private bool IsNoAccessMELLALIO(ControllerAccessGroup mellalioEntity)
        {
            if (mellalioEntity == null)
            {
                return true;
            }
            var noAccessPAG = TcUtility.GetPanelAccessGroup(0, 1, 0);

            return mellalioEntity.MELLALIOUniqueKey == noAccessPAG;
        }

        /// <summary>
        /// Makes the cardholder's direct map on this controller point at mellalioId, or removes it
        /// when the id is -1 for no access. When checkExist is true, an exact existing map, even a
        /// deleted one, is revived and nothing else changes.
        /// </summary>
        private async Task AssignUserMELLALIO(quadavanDbContext context, int mellalioId, int userId, bool checkExist = true)
        {
            if (mellalioId > 0)
            {
                if (checkExist)
                {
                    var mellalio = await context.MELLALIOMaps.FirstOrDefaultAsync(m => m.MELLALIOId == mellalioId && m.PrimaryId == userId && m.MapType == MELLALIOMapType.CardHolder);
                    if (mellalio != null)
                    {
                        if (mellalio.IsDeleted)
                        {
                            mellalio.IsDeleted = false;
                            context.MELLALIOMaps.Update(mellalio);
                            await context.SaveChangesAsync();
                        }
                        return;
                    }
                }

                // A cardholder has at most one live direct map on this controller here. An
                // existing map is repointed in place instead of adding a second one.
                var existingMap = await context.MELLALIOMaps.Join(context.ControllerAccessGroups,
                       map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio }).Where(m =>
                       m.mellalio.ControllerId == _controllerData.Id && m.map.PrimaryId == userId && m.map.MapType == MELLALIOMapType.CardHolder && m.map.IsDeleted == false).Select(m => m.map).FirstOrDefaultAsync();
                if (existingMap == null)
                {
                    context.MELLALIOMaps.Add(new MELLALIOMap { MELLALIOId = mellalioId, PrimaryId = userId, MapType = MELLALIOMapType.CardHolder });
                }
                else if (mellalioId != existingMap.MELLALIOId)
                {
                    existingMap.MELLALIOId = mellalioId;
                    context.MELLALIOMaps.Update(existingMap);
                }
                await context.SaveChangesAsync();
            }
            else
            {
                // For no access, every cardholder map on this controller is removed, deleted ones
                // included.
                var mellalioRemove = await context.MELLALIOMaps.Join(context.ControllerAccessGroups,
                       map => map.MELLALIOId, mellalio => mellalio.Id, (map, mellalio) => new { map, mellalio }).Where(m =>
                       m.mellalio.ControllerId == _controllerData.Id && m.map.PrimaryId == userId && m.map.MapType == MELLALIOMapType.CardHolder).Select(m => m.map).ToListAsync();
                if (mellalioRemove.Count > 0)
                {
                    context.RemoveRange(mellalioRemove);
                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// True for raw data that begins with the null-card string that ValidateCard writes in
        /// place of a duplicate card.
        /// </summary>
        private bool IsNullCard(string rawData)
        {
            return rawData.StartsWith("0.0.0.0.0.0.0");
        }

        /// <summary>
        /// Saves one parsed panel user: it updates or adds the credential and user number, applies
        /// email and panel data to the cardholder, then maps the access group. Each record gets a
        /// new context, disposed at the end, while the cardholder's email, name and web password
        /// update and the access-group lookup go through the shared _dbContext.
        /// </summary>
        private async Task<int> CreateOrUpdateUserRecord(UserUploadInfo userInfo)
        {
            int credentialId = 0;
            using (var context = new quadavanDbContext())
            {
                // The panel's user number is used directly as the cardholder id.
                var cardholder = await context.CardHolders.FirstOrDefaultAsync(u => u.Id == userInfo.UserNumber);
                var email = userInfo.Email;
                if (cardholder != null)
                {
                    // A deleted credential of this cardholder is revived and updated, not replaced
                    // by a new one.
                    var cardholderCred = await context.Credentials.FirstOrDefaultAsync(c => c.CardHolderId == userInfo.UserNumber);
                    if (cardholderCred != null)
                    {
                        if (cardholderCred.IsDeleted)
                        {
                            cardholderCred.IsDeleted = false;
                        }
                        credentialId = await UpdateUserCredentialAsync(context, cardholderCred, userInfo);
                    }
                    else
                    {
                        credentialId = await AddNewUserCredentialAsync(context, userInfo.UserNumber, userInfo);
                    }
                }
                else
                {
                    // With no cardholder for this user number, a credential with the same raw card
                    // data is reused whatever cardholder owns it; failing that, a new credential
                    // is created with the user number as its cardholder id.
                    var userCredential = context.Credentials.FirstOrDefault(c => c.RawData == userInfo.RawCardData);
                    if (userCredential != null)
                    {
                        credentialId = await UpdateUserCredentialAsync(context, userCredential, userInfo);
                    }
                    else
                    {
                        credentialId = await AddNewUserCredentialAsync(context, userInfo.UserNumber, userInfo);
                    }
                }

                // Email is set only when the record holds one, which only the Axiom layout
                // supplies. The cardholder's panel name and web password update in
                // UpdateUserDataAsync also runs only in that case.
                var entity = await _dbContext.CardHolders.FirstOrDefaultAsync(x => x.Id == userInfo.UserNumber);
                if (entity != null)
                {
                    if (email != null)
                    {
                        // An email used by another live cardholder is left unapplied with a
                        // warning.
                        if (_dbContext.CardHolders.Any(c => c.Email == email && c.Id != entity.Id && !c.IsDeleted))
                        {
                            _logger.LogWarning($"User email conflict {userInfo.UserNumber}");
                        }
                        else
                        {
                            entity.Email = email;
                            await UpdateUserDataAsync(_dbContext, entity, userInfo);
                        }
                    }
                }

                // Access groups are resolved after the credential is saved. New cardholders are
                // mapped by the panel user number, which is the cardholder id.
                int mellalioId = CheckAndCreateMELLALIO(userInfo);
                // Existing cardholders may be linked to a UAG, so they go through the
                // reconciliation path; new ones are mapped directly without the exact-match check.
                if (cardholder == null)
                {
                    await AssignUserMELLALIO(context, mellalioId, userInfo.UserNumber, false);
                }
                else
                {
                    await ProcessUserMellalioAsync(context, mellalioId, cardholder);
                }
            }
            // The result is the helper's return value: a saved-row count, or -1 when the update
            // path finds a card clash.
            return credentialId;
        }

        /// <summary>
        /// Reports a clash only when the credential's group is also linked to another controller
        /// and the panel's flags, raw card data or dates differ from the stored credential. A group
        /// used by this controller alone never clashes.
        /// </summary>
        private bool IsCredentialConflict(quadavanDbContext db, WmsCredential credential, UserUploadInfo userInfo)
        {
            if (db.CustomMaps.Where(map => map.MapType == MappingType.CredentialGroup && map.ItemId == credential.CredentialGroupId && map.PrimaryId != _controllerData.Id).Any())
            {
                if (credential.Flags == userInfo.UserFlags && credential.RawData == userInfo.RawCardData &&
                    credential.StartDate == userInfo.StartDate && credential.EndDate == userInfo.EndDate)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a credential and its user number row for a panel user. Both are saved only when
        /// a credential group id above 0 is found or created; the cardholder's device cache is
        /// cleared either way. Returns the count from the user number save, or 0 when no group was
        /// found.
        /// </summary>
        private async Task<int> AddNewUserCredentialAsync(quadavanDbContext context, int userId, UserUploadInfo userInfo)
        {
            var credential = new WmsCredential();
            credential.CreationTime = DateTime.Now;
            credential.CardHolderId = userId;
            credential.TenantId = _controllerData.TenantId;
            credential.Status = CredentialStatus.Valid;
            credential.Flags = userInfo.UserFlags;
            credential.RawData = userInfo.RawCardData;
            credential.SiteCode = userInfo.CardInfo?.SiteCode;
            credential.CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString());
            credential.StartDate = userInfo.StartDate;
            credential.EndDate = userInfo.EndDate;
            credential.Name = userInfo.PanelUserName;
            // ValidateCard may revive a deleted credential with the same card by copying its id,
            // which makes the Update branch below apply, or may blank a duplicate card, which is
            // then stored with the null-card string.
            await ValidateCard(credential, userInfo);
            await ValidatePinCode(userInfo, 0);
            var effectedRecord = 0;
            var credGrpId = await CheckAndCreateCredentialGroupAsync(context, userInfo);
            if (credGrpId > 0)
            {
                credential.CredentialGroupId = credGrpId;
                if (credential.Id > 0)
                {
                    context.Credentials.Update(credential);
                }
                else
                {
                    context.Credentials.Add(credential);
                }
                // This save comes first so that the credential has its generated Id before the
                // user number row refers to it.
                await context.SaveChangesAsync();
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
                effectedRecord = await context.SaveChangesAsync();
            }
            await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.CardHolder, _controllerData.Id, userId));
            return effectedRecord;
        }

        /// <summary>
        /// Copies the web password, email and panel name onto the cardholder and saves once if any
        /// of them changed. The panel name only fills an empty one, so a name already set on the
        /// cardholder is never overwritten.
        /// </summary>
        private async Task UpdateUserDataAsync(quadavanDbContext context, CardHolder entity, UserUploadInfo userUploadInfo)
        {
            bool updateChange = await SetEmailWebPasswordInfo(context, entity, userUploadInfo);
            if (!string.IsNullOrEmpty(userUploadInfo.PanelUserName) && string.IsNullOrEmpty(entity.PanelUserName))
            {
                entity.PanelUserName = userUploadInfo.PanelUserName;
                updateChange = true;
                await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.CardHolder, 0, entity.Id));
            }
            
            if (updateChange)
            {
                context.CardHolders.Update(entity);
                await context.SaveChangesAsync();
            }
        }

        private async Task<bool> SetEmailWebPasswordInfo(quadavanDbContext context, CardHolder entity, UserUploadInfo userUploadInfo)
        {
            bool updateChange = false;
            // The web password follows the panel exactly, so a record without one clears the
            // stored value.
            if (entity.WebPassword != userUploadInfo.WebPassword)
            {
                entity.WebPassword = userUploadInfo.WebPassword;
                updateChange = true;
            }

            if (!string.IsNullOrEmpty(userUploadInfo.Email))
            {
                // A clashing email raises an event and flags the panel for download instead of
                // being applied.
                if (context.CardHolders.Any(c => c.Email == userUploadInfo.Email && c.Id != entity.Id && !c.IsDeleted))
                {
                    _logger.LogWarning($"User email conflict {userUploadInfo.UserNumber}");
                    await RaiseCommsErrorEventAsync(EventCode.CardHolderCardUserConflict, $"[Cardholder: \"{entity.FirstName} {entity.LastName}\", Email: \"{userUploadInfo.Email}\"]");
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

        /// <summary>
        /// Returns the credential group for the record's card: the group LookupCardInfo already
        /// found, or else one matched by technology and, for 26, 27 and 32 bits, by bit length. A
        /// missing group is created, a deleted one is revived and overwritten, and the result is
        /// linked to this controller. Returns 0 if no group could be saved.
        /// </summary>
        private async Task<int> CheckAndCreateCredentialGroupAsync(quadavanDbContext context, UserUploadInfo userInfo)
        {
            int credGroupId = 0;
            // The semaphore is released in the finally block, so an exception does not leave later
            // callers waiting.
            _semaphoreSlim.Wait();
            try
            {
                if (userInfo.CardInfo != null && userInfo.CardInfo.CredentialGroupId > 0)
                {
                    credGroupId = userInfo.CardInfo.CredentialGroupId;
                }
                else
                {
                    // With no card info, the group is matched by NotDefined technology and bit
                    // length 0.
                    int matchType = userInfo.CardInfo != null ? userInfo.CardInfo.Technology : (int)CardTechnology.NotDefined;
                    var cardBitLength = userInfo.CardInfo != null ? userInfo.CardInfo.BitLength : 0;
                    // Groups are matched by technology, and also by bit length for 26, 27 and 32
                    // bits; ordering by IsDeleted prefers a live group over a deleted one.
                    var matchBitLength = IsNoParityBitLength(cardBitLength);
                    // Example: a 26-bit card of technology T needs a group with technology T and
                    // bit length 26, while a 34-bit card matches any group with technology T.
                    var credgrp = await context.CredentialGroups.Where(credgrp => credgrp.Technology == matchType &&
                        (!matchBitLength || credgrp.BitLength == cardBitLength)).
                        OrderBy(credgrp => credgrp.IsDeleted).FirstOrDefaultAsync();
                    credGroupId = credgrp != null ? credgrp.Id : 0;
                    if (credGroupId == 0)
                    {
                        var credentialGroup = new CredentialGroup()
                        {
                            BitLength = cardBitLength,
                            Technology = matchType,
                            TenantId = _controllerData.TenantId,
                            Type = ControllerCredentialType.CSN,
                            Name = GetCredentiaFormatName(matchType)
                        };
                        context.CredentialGroups.Add(credentialGroup);
                        // A failed save leaves the id at 0, so no group is assigned and
                        // AddNewUserCredentialAsync stores nothing.
                        if (await context.SaveChangesAsync() > 0)
                        {
                            credGroupId = credentialGroup.Id;
                            _logger.LogInformation($"Added new credential group");
                        }
                    }
                    else if (credgrp.IsDeleted)
                    {
                        credgrp.IsDeleted = false;
                        credgrp.BitLength = cardBitLength;
                        credgrp.Technology = matchType;
                        credgrp.TenantId = _controllerData.TenantId;
                        credgrp.Type = ControllerCredentialType.CSN;
                        credgrp.Name = GetCredentiaFormatName(matchType);
                        context.CredentialGroups.Update(credgrp);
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
        /// Builds the name from the enum's text. Example: NotDefined gives "Auto generate
        /// NotDefined"; a value with no enum member shows as its number.
        /// </summary>
        private string GetCredentiaFormatName(int technology)
        {
            var matchTech = (CardTechnology)technology;
            return $"Auto generate {matchTech}";
        }

        private async Task CheckAndAssignCredentialGroup(quadavanDbContext context, int credGroupId)
        {
            // _assingedFormats holds one group per bit length of 26, 27 or 32; a further group of
            // such a length is checked against the database each time.
            if (!_assingedFormats.ContainsKey(credGroupId))
            {
                // The controller link is added only when missing, so repeated calls for a group
                // that is not cached add nothing.
                if (!context.CustomMaps.Any(x => x.MapType == MappingType.CredentialGroup && x.PrimaryId == _controllerData.Id && x.ItemId == credGroupId))
                {
                    var map = new CustomMap();
                    map.MapType = MappingType.CredentialGroup;
                    map.PrimaryId = _controllerData.Id;
                    map.ItemId = credGroupId;
                    map.TenantId = _controllerData.TenantId;
                    context.CustomMaps.Add(map);
                }

                var cg = await context.CredentialGroups.FirstOrDefaultAsync(x => x.Id == credGroupId);
                if (cg != null)
                {
                    // Only the first group of each bit length of 26, 27 or 32 is cached, so
                    // LookupCardInfo sees one group per such bit length.
                    if (!IsNoParityBitLength(cg.BitLength) || !_assingedFormats.Any(x => x.Value.BitLength == cg.BitLength))
                    {
                        _assingedFormats[cg.Id] = cg;
                    }
                }
                // The controller link is saved even when the group row is not found.
                await context.SaveChangesAsync();
                _logger.LogInformation($"Assigned credential group {credGroupId} to controller {_controllerData.Id}");
            }
        }

        /// <summary>
        /// The bit lengths 26, 27 and 32 have no parity conversion, we need to map each of them differently
        /// </summary>
        private bool IsNoParityBitLength(int bitLength)
        {
            return bitLength == 26 || bitLength == 27 || bitLength == 32;
        }
    }
}
