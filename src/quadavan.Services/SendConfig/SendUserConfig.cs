using Abp.Collections.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Used for sending user config to any panel apart from CRP6808 or CRP3500. 
    /// As long as the controller doesn't return more than 255 on the UCN_UNIT_MAX(0x02) command.
    /// </summary>
    [Config(DeviceType.Card)]
    partial class SendUserConfig : SendDoubleByteConfig
    {
        #region Fields

        /// <summary>
        /// Stays -1 until a user packet is built, so RaiseCommandFailedEventAsync can choose
        /// between the generic failure and a per-user one. It is set again for each user and never
        /// reset, so a later failure reports the last user built.
        /// </summary>
        private int _currentUser = -1;
        #endregion

        #region Constructors

        public SendUserConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        #endregion

        #region Functions

        /// <summary>
        /// The base sending event is replaced by nothing. Events are raised per user, or through
        /// the overload that takes an EventCode.
        /// </summary>
        protected override Task RaiseSendingEventAsync(string? reason = null) => Task.CompletedTask;

        protected async Task RaiseSendingUserEventAsync(EventCode eventCode, UserPacket user)
        {
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            var eventData = new EventCosInfo
            {
                DeviceUid = deviceUid,
                EventCode = eventCode,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };
            // Only a user with a positive number gets cardholder details and a card UID. An
            // unassigned user's event carries just the device type.
            if (user.UserNo != null && user.UserNo > 0)
            {
                eventData.EventInfoData.ControllerInfo = $" [Cardholder: \"{user.FirstName} {user.LastName}\", Credential: \"{user.CardName}\", User# {user.UserNo}]";
                eventData.EventInfoData.UserInfo = UidHelper.BuildDeviceUid(DeviceType.Card, _controllerId, user.UserNo.Value);
            }
            // OtherInfo holds the type of the message's device, not the card's.
            var deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            eventData.EventInfoData.OtherInfo = $"{deviceType}";
            await EventServiceClient.RaiseEventAsync(eventData);
        }

        protected Task RaiseSendingUserEventAsync(EventCode eventCode, int userNo)
        {
            // Number 0 is labelled "Unassigned". For example, 12 with DeletingUser gives
            // "User#12/DeletingUser".
            var serverMessage = userNo == 0 ? $"Unassigned/{eventCode}" : $"User#{userNo}/{eventCode}";
            return RaiseSendingEventAsync(eventCode, serverMessage);
        }

        protected override Task RaiseCommandFailedEventAsync()
        {
            // No user packet has been built yet, so the failure is reported at controller level.
            if (_currentUser == -1)
                return base.RaiseCommandFailedEventAsync();

            return RaiseSendingUserEventAsync(EventCode.SendingUserFailed, _currentUser);
        }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            // Users are neither parsed nor sent unless the controller info step succeeds.
            var erc = await GetControllerInfoIfNeeded(_configBlockSize);
            if (erc == ErrorCode.Success)
            {
                //
                // Get list of users from Body
                //
                var users = await DeserializeConfigData();
                // A body that can't be read as users is reported as InvalidConfigData and returns
                // OperationFail.
                if (users != null)
                {
                    erc = await SendUsers(users);
                }
                else
                {
                    erc = ErrorCode.OperationFail;
                    await RaiseSendingEventAsync(EventCode.InvalidConfigData);
                }
            }
            else
            {
                _logger.LogWarning($"Failed controller info. Error: {erc:g}");
                await RaiseSendingEventAsync(EventCode.ControllerInfoFailed);
            }
            return erc;
        }

        protected async Task<ErrorCode> SendDeleteUserConfig(int userNo, bool removeUserNumberRecord = true)
        {
            var erc = await SendUserDeletePacketAsync(userNo);
            // The number record is removed only after the panel accepts the delete, so a failed
            // delete leaves the number reserved.
            if (erc == ErrorCode.Success && removeUserNumberRecord)
                await RemoveUserNumber(userNo);
            return erc;
        }

        /// <summary>
        /// Sends a delete user config request and removes user from UserNumbers. This is and should only be used
        /// to reset a user that users no longer want to save in MAS.
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        private async Task<ErrorCode> DeleteUserConfig(int userNo)
        {
            await RaiseSendingUserEventAsync(EventCode.DeletingUser, userNo);
            return await SendDeleteUserConfig(userNo);
        }

        protected async Task<ErrorCode> DeleteUserConfig(UserPacket user, bool removeUserNumberRecord = true)
        {
            var erc = ErrorCode.Success;
            // With no user number there is nothing on the panel to delete, and the result stays
            // Success.
            if (user.UserNo.HasValue)
            {
                await RaiseSendingUserEventAsync(EventCode.DeletingUser, user);
                erc = await SendDeleteUserConfig(user.UserNo.Value, removeUserNumberRecord);
            }
            return erc;
        }

        protected override int GetNacRecordSize() => 3;

        /// <summary>
        /// Sends the delete user packet to device.
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        private async Task<ErrorCode> SendUserDeletePacketAsync(int userNo)
        {
            // NAC models use the extended delete command with a sub-header. Other models get the
            // 2-byte number on the add/update header.
            if (_nodeType.IsNACModel())
            {
                return await SendNacDeleteCommand(TecomProtocol.SubHeader.Card, userNo);
            }

            // Little-endian. For example, user 300 is sent as 0x2C, 0x01.
            var payload = new List<byte>
            {
                (byte)userNo,
                (byte)(userNo >> 8)
            };

            return await SendPayload(TecomProtocol.Header.UseAddUpdateCommand, payload);
        }

        protected async Task<ErrorCode> SendUserPacketAsync(UserPacket user)
        {
            // The stored PIN is encrypted hex and is decrypted to plain text before BCD packing.
            // With no PIN, the length byte written by AddPinLenth is 0.
            var pinCode = user.PinCode != null ? CryptoPrivate.DecryptCredential(user.PinCode.ConvertHexStringToByteArray()) : string.Empty;

            if (user.PanelAccessGroups != null)
            {
                // Door MELLALIO
                var doorGroup = TcUtility.GetMELLALIODoorGroup(user.PanelAccessGroups.Value);
                // Floor MELLALIO
                var floorGroup = TcUtility.GetMELLALIOFloorGroup(user.PanelAccessGroups.Value);
                // Alarm MELLALIO
                var alarmGroup = TcUtility.GetMELLALIOAlarmGroup(user.PanelAccessGroups.Value);

                // Callers reach this only with a number above zero. The failure event uses this
                // value from here on.
                _currentUser = user.UserNo!.Value;
                var flags = user.Flags ?? 0;

                var header = TecomProtocol.Header.UseAddUpdateCommand;
                var payload = new List<byte>();

                if (_nodeType.IsNACModel())
                {
                    // The NAC layout has a 3-byte user number, 16-bit door and floor groups, the
                    // PIN length ahead of the PIN, 17 bytes of card data and no name field. For
                    // example, user 70000 (0x011170) is sent as 0x70, 0x11, 0x01.
                    header = TecomProtocol.Header.UseExtCommand;
                    //byte 1: 0x05 for addition and update
                    payload.Add((byte)TecomProtocol.SubHeader.Card);
                    //byte 2-4: User No
                    payload.Add((byte)_currentUser);
                    payload.Add((byte)(_currentUser >> 8));
                    payload.Add((byte)(_currentUser >> 16));
                    //byte 5-6: Door MELLALIO
                    payload.Add((byte)doorGroup);
                    payload.Add((byte)(doorGroup >> 8));
                    //byte 7-8: Floor MELLALIO
                    payload.Add((byte)floorGroup);
                    payload.Add((byte)(floorGroup >> 8));
                    //byte 9: Alarm MELLALIO
                    payload.Add((byte)alarmGroup);
                    //PIN credential
                    AddUserPin(payload, pinCode);
                    //LR6 Card format raw data
                    AddNacRawCardData(payload, user.RawData);
                    //StartDate
                    AddProtocolDate(payload, user.StartDate);
                    //EndDate
                    AddProtocolDate(payload, user.EndDate);
                    //flags
                    payload.Add((byte)flags);
                }
                else
                {
                    // Alarm MELLALIO has a value of 0 - 4
                    //Ams Bug: Tecom grand panel stores Alarm CGA group from 0x00-0x04
                    if (alarmGroup > 0)
                        alarmGroup--;

                    // The legacy layout has a 2-byte number, and each group is cut to one byte.
                    // For example, user 300 is sent as 0x2C, 0x01.
                    payload.Add((byte)_currentUser);
                    payload.Add((byte)(_currentUser >> 8));
                    //byte 3-6: door, floor, alarm MELLALIO and flags
                    payload.Add((byte)doorGroup);
                    payload.Add((byte)floorGroup);
                    payload.Add((byte)alarmGroup);
                    payload.Add((byte)flags);
                    //byte 7-17: PIN credential
                    AddUserPin(payload, pinCode);
                    //byte 18-24 a card format byte collection representing cards raw value in tecom MSB first LSB last.
                    AddRawCardData(payload, user.RawData);
                    //byte 25-40: username
                    payload.AddStringWithFilter(user.PanelUserName, 16);
                    //byte 41-44: StartDate. 4 byte is used for date time.
                    AddProtocolDate(payload, user.StartDate);
                    //byte 45-48: EndDate. 4 byte is used for date time.
                    AddProtocolDate(payload, user.EndDate);

                    // Added extended user email address for V2 TS15/14s
                    if (_nodeType == PanelModel.ProTecoS15 && _versionNumber >= 200)
                    {
                        // The length is one byte and counts characters.
                        var emailLength = user.Email.IsNullOrEmpty() ? 0 : user.Email!.Length;
                        payload.Add((byte)emailLength);

                        if (emailLength > 0)
                        {
                            payload.AddString(user.Email!, emailLength);
                        }

                        //Description length, not used
                        payload.Add(0);

                        // Add Web Password
                        var noPassword = true;
                        if (!user.WebPassword.IsNullOrEmpty())
                        {
                            payload.Add((byte)1);
                            try
                            {
                                var passwordBytes = Convert.FromBase64String(user.WebPassword!);
                                // Only a decoded value of exactly 48 bytes is copied. Any other
                                // length, or bad Base64, leaves noPassword set.
                                if (passwordBytes.Length == 48)
                                {
                                    payload.AddRange(passwordBytes);
                                    noPassword = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning($"Failed to decocde WebPassword: {ex.Message}");
                            }
                        }

                        // The password field always takes a flag byte plus 48 bytes, whether or
                        // not a password exists.
                        if (noPassword)
                        {
                            payload.Add(0);
                            payload.AddRange(new byte[48]);
                        }
                    }
                }

                return await SendPayload(header, payload);
            }
            else
            {
                // Nothing is sent without access groups. SendOneUser only calls this once groups
                // are set.
                return ErrorCode.MissingPanelAccessGroups;
            }
        }
        #endregion

        #region Protected Functions
        protected Task RaiseSendingEventAsync(EventCode eventCode, string? reason = null)
        {
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerId);
            var eventData = new EventCosInfo
            {
                DeviceUid = deviceUid,
                EventCode = eventCode,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };
            // With no reason, OtherInfo is the card device type.
            eventData.EventInfoData.OtherInfo = reason == null ? $"{DeviceType.Card}" : reason;
            return EventServiceClient.RaiseEventAsync(eventData);
        }

        /// <summary>
        /// Returns the next available user number. Checks the user numbers table for an unused number.
        /// </summary>
        /// <returns>A number that represents the next available user number.</returns>
        protected async Task<int> GetNextAvailableUserNumber()
        {
            // Numbers are counted per controller, whatever the credential.
            var usersQuery = from userNumber in _dbContext.UserNumbers
                             where userNumber.ControllerId == _controllerId
                             select userNumber.UserNo;

            var nextUserNum = 0;
            var userNumbers = await usersQuery.ToListAsync();
            var userCapacity = _commsConnection.GetConnectionInfo().UserCapacity;
            // 0 means no free number, and SendOneUser treats it as the limit being reached. For
            // example, capacity 5 with {1,2,4} taken gives 3.
            if (userNumbers.Count < userCapacity)
            {
                // Get the first number in the ranges that does not appear in allocated user numbers
                nextUserNum = Enumerable.Range(1, userCapacity).Except(userNumbers).First();
            }
            return nextUserNum;
        }

        /// <summary>
        /// Convert a raw data string to a byte
        /// </summary>
        /// <param name="number">String number</param>
        /// <returns>A byte representation of the number</returns>
        private byte GetRawDataByte(string number)
        {
            // Text that fails to parse becomes 0, and values over 255 wrap. For example, "300"
            // gives 44.
            int.TryParse(number, out var intValue);

            return (byte)intValue;
        }

        /// <summary>
        /// Add raw data to the payload
        /// </summary>
        /// <param name="payload">List of bytes</param>
        /// <param name="rawData">Card raw data separated by .s</param>
        private void AddRawCardData(List<byte> payload, string rawData)
        {
            // Add the 7 bytes of credential data in reverse order
            var rawBytes = new List<byte>();
            // Raw data is seperated by .s
            var rawDataParts = string.IsNullOrEmpty(rawData) ? null : rawData.Split('.');

            // Google format users will have null everything except the 1st element
            // which is the card ID which isn't used here anyway, Tecom has a max
            // card ID anyway.
            for (int i = 6; i >= 1; i--)
            {
                if (rawDataParts != null && i < rawDataParts.Length)
                {
                    rawBytes.Add(GetRawDataByte(rawDataParts[i]));
                }
                else
                {
                    rawBytes.Add(0);
                }
            }

            if (rawDataParts != null && rawDataParts.Length > 0)
            {
                rawBytes.Add(GetRawDataByte(rawDataParts[0]));
            }
            else
            {
                rawBytes.Add(0);
            }

            payload.AddRange(rawBytes);
        }

        private void AddNacRawCardData(List<byte> payload, string rawData)
        {
            // Add the first element, then the remaining credential data in reverse order
            var rawBytes = new List<byte>();
            // Raw data is seperated by .s
            var rawDataParts = string.IsNullOrEmpty(rawData) ? null : rawData.Split('.');

            if (rawDataParts != null && rawDataParts.Length > 0)
            {
                rawBytes.Add(GetRawDataByte(rawDataParts[0]));
            }
            else
            {
                rawBytes.Add(0);
            }

            // Google format users will have null everything except the 1st element
            // which is the card ID which isn't used here anyway, Tecom has a max
            // card ID anyway.
            for (int i = 6; i >= 1; i--)
            {
                if (rawDataParts != null && i < rawDataParts.Length)
                {
                    rawBytes.Add(GetRawDataByte(rawDataParts[i]));
                }
                else
                {
                    rawBytes.Add(0);
                }
            }

            //zero fill the rest
            for (int i = 0; i < 10; i++)
            {
                rawBytes.Add(0);
            }

            payload.AddRange(rawBytes);
        }

        /// <summary>
        /// Counts characters. Null and empty both give 0.
        /// </summary>
        private void AddPinLenth(List<byte> payload, string? userPinCode)
        {
            //pin length. This is 0 if not used
            if (userPinCode != null) payload.Add((byte)userPinCode.Length);
            else payload.Add(0);
        }

        /// <summary>
        /// Add user pin to the payload
        /// </summary>
        /// <param name="payload">List of bytes</param>
        /// <param name="userPinCode">pin code of the user</param>
        private void AddUserPin(List<byte> payload, string? userPinCode)
        {
            // The BCD block is the same for both layouts. Only the position of the length byte
            // differs: before the PIN on NAC, after it otherwise.
            var bcd = TcUtility.ConvertStrToBCD(userPinCode, 10, true);

            if (_nodeType.IsNACModel())
            {
                AddPinLenth(payload, userPinCode);
                // PIN credential
                payload.AddRange(bcd);
            }
            else
            {
                // PIN credential
                payload.AddRange(bcd);
                // PIN size
                AddPinLenth(payload, userPinCode);
            }
        }

        /// <summary>
        /// Handle converting from DateTime? to byte array of 4. For user config when dateTime is null
        /// or empty, we send 0.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="dateTime"></param>
        private void AddProtocolDate(List<byte> payload, DateTime? dateTime)
        {
            // A null date is sent as four zero bytes.
            var second = 0x00;
            if (dateTime.HasValue)
            {
                var tempDate = dateTime.Value;
                // SendOneUser marks the dates as UTC, so this converts from UTC to the panel's
                // zone when one is set.
                if (!string.IsNullOrWhiteSpace(_commsConnection.TimezoneId))
                {
                    tempDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(tempDate, _commsConnection.TimezoneId);
                }

                // Bit layout: seconds 0-5, minutes 6-11, hours 12-16, day 17-21, month 22-25, and
                // years since 2000 in 26-30. Years beyond offset 31 wrap. For example, 10:30:15
                // fills the low bits with 0xA78F. The value is sent low byte first.
                second = tempDate.Second & 63;
                second |= (tempDate.Minute & 63) << 6;
                second |= (tempDate.Hour & 31) << 12;
                second |= (tempDate.Day & 31) << 17;
                second |= (tempDate.Month & 31) << 22;
                second |= (tempDate.Year - 2000 & 31) << 26; //add in bits to match the tecom date format
            }

            payload.Add((byte)second);
            payload.Add((byte)(second >> 8));
            payload.Add((byte)(second >> 16));
            payload.Add((byte)(second >> 24));
        }

        protected async Task AddUserNumber(int credentialId, int userNo)
        {
            // One row per credential per controller. An existing row gets the new number instead
            // of a second row.
            var userNumber = await _dbContext.UserNumbers.FirstOrDefaultAsync(x => x.CredentialId == credentialId && x.ControllerId == _controllerId);
            if (userNumber == null)
            {
                await _dbContext.UserNumbers.AddAsync(new UserNumber
                {
                    ControllerId = _controllerId,
                    UserNo = userNo,
                    CredentialId = credentialId,
                    CreationTime = DateTime.Now,
                    TenantId = _tenantId
                });
            }
            else
            {
                userNumber.UserNo = userNo;
            }
            await _dbContext.SaveChangesAsync();
        }

        protected async Task RemoveUserNumber(int userNo)
        {
            // Removes every row with this number for the controller and tenant, whatever the
            // credential.
            var strQuery = @"delete from UmsUserNumber where TenantId=@TenantId and ControllerId=@ControllerId and UserNo=@UserNo";
            object[] strParams = {
                new SqlParameter("@TenantId", _tenantId),
                new SqlParameter("@ControllerId", _controllerId),
                new SqlParameter("@UserNo", userNo)
            };
            await _dbContext.Database.ExecuteSqlRawAsync(strQuery, strParams);
            await _dbContext.SaveChangesAsync();
        }

        protected async Task<long?> GetAccessGroups(UserPacket user)
        {
            // Only templates from the same tenant and creator as the user count.
            var acgs = (from dg in _dbContext.Devices
                        join pt in _dbContext.PrivilegeTemplates on dg.Id equals pt.DeviceId
                        join pti in _dbContext.PrivilegeTemplateItems on pt.Code equals pti.TemplateCode
                        where user.PrivilegeTemplates.Contains(pt.Code)
                        where pt.TenantId == user.TenantId && pt.CreatorUserId == user.CreatorUserId
                        orderby pti.Order
                        select dg.GroupNo).Distinct().ToList();

            if (!acgs.IsNullOrEmpty())
            {
                var query = from dg in _dbContext.Devices where acgs.Contains(dg.GroupNo) select dg.MellalioBit;
                //If all MELLALIO Type are "All", then the resulting panel access group will always be -1, which is not intended before we call GetGroupCodeA
                var groups = await query.ToListAsync();
                // If any group carries the All MELLALIO value, the method returns null and logs the
                // same warning as for no groups.
                var hasAllMellalioType = groups.Any(group => group == _commsConnection.GetConnectionInfo().AllMellalioValue!);
                if (!hasAllMellalioType && groups.Count > 0)
                {
                    // Multi-MELLALIO panels merge all group bits through GetGroupCodeA. Other panels
                    // use a single group's bit.
                    if (_commsConnection.HasMultiMellalio())
                    {
                        var carBits = await query.ToListAsync();
                        return _commsConnection.GetGroupCodeA(carBits);
                    }
                    else
                    {
                        return await query.FirstOrDefaultAsync();
                    }
                }
            }

            _logger.LogWarning($"No MELLALIO found for user {user.CardName}");
            return null;
        }

        /// <summary>
        /// Packages up the user data and sends it to the device
        /// </summary>
        /// <param name="user">A user packet containing information about the user.</param>
        /// <returns></returns>
        protected async Task<ErrorCode> SendOneUser(UserPacket user)
        {
            var erc = ErrorCode.Success;
            // The dates are marked UTC so that AddProtocolDate converts them from UTC.
            user.StartDate = CommonHelper.ApplyUtcDateTimeKind(user.StartDate);
            user.EndDate = CommonHelper.ApplyUtcDateTimeKind(user.EndDate);
            // Groups supplied in the packet win. They are looked up only when absent.
            if (user.PanelAccessGroups == null)
            {
                user.PanelAccessGroups = await GetAccessGroups(user);
            }
            // A user is sent only when Active and holding groups. Otherwise a user who already has
            // a number is deleted from the panel.
            if (user.Status == CredentialStatus.Active && user.PanelAccessGroups != null)
            {
                // The number is recorded before sending, so it stays reserved even if the send
                // fails.
                if (user.UserNo == null || user.UserNo == 0)
                {
                    user.UserNo = await GetNextAvailableUserNumber();
                    if (user.UserNo > 0)
                    {
                        await AddUserNumber(user.CardId, user.UserNo.Value);
                    }
                }
                if (user.UserNo > 0)
                {
                    await RaiseSendingUserEventAsync(EventCode.SendingUser, user);
                    erc = await SendUserPacketAsync(user);
                }
                else
                {
                    // The user is skipped and erc stays Success. Only an event and a log entry
                    // report it.
                    var capacity = _commsConnection.GetConnectionInfo().UserCapacity;
                    await RaiseSendingEventAsync(EventCode.MaximumLimitReached, $"[{user.PanelUserName}] limit {capacity}");
                    _logger.LogWarning($"Unable to allocate user number for controller {_controllerId}");
                }
            }
            else if (user.UserNo > 0)
            {
                // With status Delete the number record is kept. In the other cases that reach here
                // it is removed.
                erc = await DeleteUserConfig(user, user.Status != CredentialStatus.Delete);
            }

            return erc;
        }

        protected async Task<ErrorCode> SendUsers(List<UserPacket> users)
        {
            var erc = ErrorCode.Success;

            // Every user is attempted whatever the earlier results. Only the last user's code is
            // returned.
            foreach (var user in users)
            {
                erc = await SendOneUser(user);
            }

            return erc;
        }
        #endregion

    }

    /// <summary>
    /// Used for sending user config to any panel with 12 Byte User structure. 
    /// As long as the controller doesn't return more than 255 on the UCN_UNIT_MAX(0x02) command.
    /// </summary>
    [Config(DeviceType.User)]
    class SendUserPacketConfig : SendUserConfig
    {
        public SendUserPacketConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Success;
            if (_msg.ConfigData != null)
            {
                // The body holds one user here, not a list.
                var user = System.Text.Json.JsonSerializer.Deserialize<UserPacket>(_msg.ConfigData);
                if (user != null)
                {
                    // Only Send assigns numbers and pushes data. Any other command deletes a user
                    // who has a number and removes the record.
                    if (_msg.ConfigCommand == ConfigCommand.Send)
                    {
                        erc = await SendOneUser(user);
                    }
                    else if (user.UserNo > 0)
                    {
                        erc = await DeleteUserConfig(user);
                    }
                }
            }
            return erc;
        }
    }
}
