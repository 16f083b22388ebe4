/*
 * Sends user credential records to a panel controller and removes them again, keeping the
 * database's per-controller user-number table in step. ExecuteCommandAsync loads the users for the
 * message's lookup id, and SendUsers passes each one to SendOneUser. SendOneUser fills in missing
 * access groups and assigns a free user number when needed, then sends either a user packet or a
 * delete packet. The packet layout depends on whether the node is a NAC model, and for the AZ_1
 * model from version 200 it also carries email and web password data. Per-user events replace the
 * base sending event, and _currentUser lets a command failure be reported against the last user
 * whose packet was built.
 */
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Constants;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.HostData;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Services;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.UserData)]
    class SendUserConfig : SendDoubleByteConfig
    {
        /// <summary>
        /// Holds -1 until SendUserPacketAsync records a user number, and
        /// RaiseCommandFailedEventAsync uses it to choose between the base failure event and a
        /// per-user one; the delete paths do not change it.
        /// </summary>
        int _currentUser = -1;

        public SendUserConfig(ICommsConnection commsConnection)
            : base(commsConnection) { }

        /// <summary>
        /// Send Cnc Config requires to send event once all required data have 
        /// been sent 
        /// </summary>
        /// <returns></returns>
        protected override Task RaiseSendingEventAsync(string reason = null)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises the event against Cos device 0 of this controller; cardholder name, credential
        /// and number are added only when the user's number is above 0, and OtherInfo carries the
        /// device type taken from the message's device uid.
        /// </summary>
        protected async Task RaiseSendingUserEventAsync(EventCode eventCode, UserPacket user)
        {
            string cosDeviceUid = UidHelper.BuildDeviceUid(DeviceType.Cos, 0, _controllerId);

            EventCosInfo evtMsg = new EventCosInfo
            {
                DeviceUid = cosDeviceUid,
                EventCode = eventCode,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };

            if (user.UserNo != null && user.UserNo > 0)
            {
                evtMsg.EventInfoData.ControllerInfo = $" [Cardholder: \"{user.FirstName} {user.LastName}\", Credential: \"{user.CardName}\", User# {user.UserNo}]";
            }

            var deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            evtMsg.EventInfoData.OtherInfo = $"{deviceType}";
            await EventServiceClient.RaiseEventAsync(evtMsg);
        }

        /// <summary>
        /// Same event as the UserPacket overload but with only the number known, so the detail text
        /// is just the user number, and it is left empty for 0 or less.
        /// </summary>
        protected async Task RaiseSendingUserEventAsync(EventCode eventCode, int userNo)
        {
            string cosDeviceUid = UidHelper.BuildDeviceUid(DeviceType.Cos, 0, _controllerId);

            EventCosInfo evtMsg = new EventCosInfo
            {
                DeviceUid = cosDeviceUid,
                EventCode = eventCode,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };

            if (userNo > 0)
            {
                evtMsg.EventInfoData.ControllerInfo = $" User# {userNo}";
            }

            var deviceType = UidHelper.GetDeviceType(_msg.DeviceUid);
            evtMsg.EventInfoData.OtherInfo = $"{deviceType}";
            await EventServiceClient.RaiseEventAsync(evtMsg);
        }

        protected override Task RaiseCommandFailedEventAsync()
        {
            // -1 means the failure came before any user packet was built, so the base event
            // applies; otherwise the failure names the last user sent.
            if (_currentUser == -1)
                return base.RaiseCommandFailedEventAsync();

            // have we built an event packet yet
            return RaiseSendingUserEventAsync(EventCode.UserSendConfigurationFailed, _currentUser);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            // Loads the user records for this message's lookup id; the command's result is
            // whatever SendUsers returns.
            List<UserPacket> users = await UserProcessorServiceClient.LoadUserForTecom(_msg.LookupId);

            return await SendUsers(users);
        }

        /// <summary>
        /// The database number record is dropped and the cached device for that number cleared only
        /// after the panel accepts the delete, so a failed delete leaves the number reserved; with
        /// removeUserNumberRecord false both stay in any case.
        /// </summary>
        private async Task<ErrorCode> SendDeleteUserCconfig(int userNo, bool removeUserNumberRecord)
        {
            ErrorCode ErC = await SendUserDeletePacketAsync(userNo);
            if (ErC == ErrorCode.Success)
            {
                if (removeUserNumberRecord)
                {
                    await RemoveUserNumber(userNo);
                    await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.UserData, _controllerId, userNo));
                }
            }
            return ErC;
        }

        protected async Task<ErrorCode> DeleteUserCconfig(int userNo)
        {
            await RaiseSendingUserEventAsync(EventCode.UserDeletion, userNo);
            return await SendDeleteUserCconfig(userNo, true);
        }

        protected async Task<ErrorCode> DeleteUserCconfig(UserPacket user, bool removeUserNumberRecord = true)
        {
            ErrorCode ErC = ErrorCode.Success;
            // A user with no number has no slot on the panel, so nothing is sent and Success is
            // returned.
            if (user.UserNo != null)
            {
                await RaiseSendingUserEventAsync(EventCode.UserDeletion, user);
                ErC = await SendDeleteUserCconfig(user.UserNo.Value, removeUserNumberRecord);
            }
            return ErC;
        }

        /*
         * Delete User Packet 
         */

        protected override int GetNacRecordSize()
        {
            return 3;
        }

        private async Task<ErrorCode> SendUserDeletePacketAsync(int userNo)
        {
            // NAC models delete through the NAC delete command; other models get the number as two
            // bytes, low byte first, so user 300 becomes 0x2C, 0x01.
            if (TcUtility.IsNACModel(_nodeType))
                return await SendNacDeleteCommand(TecomProtocol.SubHeader.UserData, userNo);

            var payload = new List<byte>() { (byte)userNo, (byte)(userNo >> 8) };
            return await SendPayload(TecomProtocol.Header.DownUserData, payload);
        }

        /*
         * User Packet
         */

        protected async Task<ErrorCode> SendUserPacketAsync(UserPacket user)
        {
            // PinCode is held as a hex string of encrypted bytes; with no PIN an empty string is
            // used, so the PIN length byte becomes 0.
            string userPinCode = user.PinCode != null ? CryptoPrivate.DecryptCredential(ByteArrayUtils.ConvertHexStringToByteArray(user.PinCode)) : string.Empty;

            // Returns before _currentUser is set, so a failure raised afterwards does not name
            // this user.
            if (user.PanelAccessGroups == null)
                return ErrorCode.UserAccessGroupsMissing;

            // The single PanelAccessGroups value is split by TcUtility into door, floor and alarm
            // groups.
            int doorAccessGroup = TcUtility.GetMELLALIODoorGroup(user.PanelAccessGroups.Value);
            int floorAccessGroup = TcUtility.GetMELLALIOFloorGroup(user.PanelAccessGroups.Value);
            int alarmAccessGroup = TcUtility.GetMELLALIOAlarmGroup(user.PanelAccessGroups.Value);

            // UserNo must be set here; SendOneUser calls this only when it is above 0.
            _currentUser = user.UserNo!.Value;
            int flags = user.Flags ?? 0;

            var header = TecomProtocol.Header.DownUserData;
            var payload = new List<byte>();

            // NAC layout: sub-header, 3-byte user number, 2-byte door group, 2-byte floor group,
            // 1-byte alarm group, PIN length then BCD PIN, 17 bytes of card data, start and end
            // dates of 4 bytes each, then flags; multi-byte numbers go low byte first.
            if (TcUtility.IsNACModel(_nodeType))
            {
                header = TecomProtocol.Header.ProtocolCommand;
                payload.Add((byte)TecomProtocol.SubHeader.UserData);
                payload.Add((byte)_currentUser);
                payload.Add((byte)(_currentUser >> 8));
                payload.Add((byte)(_currentUser >> 16));

                payload.Add((byte)doorAccessGroup);
                payload.Add((byte)(doorAccessGroup >> 8));
                payload.Add((byte)floorAccessGroup);
                payload.Add((byte)(floorAccessGroup >> 8));
                payload.Add((byte)alarmAccessGroup);

                AddUserPin(payload, userPinCode);
                AddNacRawCardData(payload, user.RawData);
                AddProtocolDate(payload, user.StartDate);
                AddProtocolDate(payload, user.EndDate);

                payload.Add((byte)flags);
            }
            else
            {
                // Alarm Groups are from One - So increase 1 for users and to decrease 1 for zones

                if (alarmAccessGroup > 0) alarmAccessGroup--;

                // Other models: 2-byte user number, then one byte each for door, floor and alarm
                // group (alarm already lowered by one, so 3 goes out as 2 and 0 stays 0), flags,
                // BCD PIN then its length, 7 bytes of card data, a 16-byte filtered name, then the
                // two dates.
                payload.Add((byte)_currentUser);
                payload.Add((byte)(_currentUser >> 8));
                payload.Add((byte)doorAccessGroup);
                payload.Add((byte)floorAccessGroup);
                payload.Add((byte)alarmAccessGroup);
                payload.Add((byte)flags);

                AddUserPin(payload, userPinCode);
                AddRawCardData(payload, user.RawData);
                TcUtility.AddStringWithFilter(payload, user.PanelUserName, 16);
                AddProtocolDate(payload, user.StartDate);
                AddProtocolDate(payload, user.EndDate);

                // Only AZ_1 from version 200 takes the extra portal fields: email length and text,
                // a portal permission byte fixed at 0, then a password block.
                if (_nodeType == PanelModel.AZ_1 && _versionNumber >= 200)
                {
                    int emailLen = user.Email.IsNullOrEmpty() ? 0 : user.Email.Length;
                    payload.Add((byte)emailLen);
                    if (emailLen > 0)
                        TcUtility.AddString(payload, user.Email, emailLen);

                    payload.Add((byte)0); // Read Only Portal Permission

                    var fill48BytesForEmptyPassword = true;
                    if (!user.WebPassword.IsNullOrEmpty())
                    {
                        payload.Add((byte)1); // 1 - Send password - 0 - Dont send anything for 48-bytes
                        try
                        {
                            // WebPassword is expected as Base64 of exactly 48 encrypted bytes; a
                            // decode error is logged rather than thrown, so the user is still
                            // sent.
                            var encryptedBytes = Convert.FromBase64String(user.WebPassword!);

                            if (encryptedBytes.Length == 48)
                            {
                                payload.AddRange(encryptedBytes);
                                fill48BytesForEmptyPassword = false;
                            }
                        }
                        catch (Exception exp)
                        {
                            _logger.LogWarning("Failed to decocde WebPassword: " + exp.Message);
                        }
                    }

                    // When no 48-byte password was added, a 0 byte and 48 zero bytes keep the
                    // block at its fixed size.
                    if (fill48BytesForEmptyPassword)
                    {
                        payload.Add((byte)0);
                        payload.AddRange(new byte[48]);
                    }
                }
            }

            return await SendPayload(header, payload);

        }

        /// <summary>
        /// Controller-level event for panel-wide conditions such as reaching the user limit;
        /// without a reason, OtherInfo is the UserData device type name.
        /// </summary>
        protected Task RaiseSendingEventAsync(EventCode eventCode, string reason = null)
        {
            string cosDeviceUid = UidHelper.BuildDeviceUid(DeviceType.Cos, 0, _controllerId);
            EventCosInfo evtMsg = new EventCosInfo
            {
                DeviceUid = cosDeviceUid,
                EventCode = eventCode,
                ControllerId = _controllerId,
                EventInfoData = new EventInfoData()
            };
            evtMsg.EventInfoData.OtherInfo = reason == null ? $"{DeviceType.UserData}" : reason;
            return EventServiceClient.RaiseEventAsync(evtMsg);
        }

        /// <summary>
        /// Returns the lowest number from 1 to the connection's UserCapacity not yet recorded for
        /// this controller, or 0 once the recorded count reaches capacity; for example, capacity 5
        /// with 1, 2 and 4 in use gives 3.
        /// </summary>
        protected async Task<int> GetNextAvailableUserNumber()
        {
            var usedUserNbrs = _dbContext.UserNumbers.Where(num => num.ControllerId == _controllerId).Select(num => num.UserNo);
            int result = 0;

            var usedList = await usedUserNbrs.ToListAsync();
            int cnt = _commsConnection.GetConnectionInfo().UserCapacity;
            if (usedList.Count < cnt)
            {
                result = Enumerable.Range(1, cnt).Except(usedList).First();
            }

            return result;
        }

        /// <summary>
        /// Non-numeric text gives 0 because TryParse leaves 0 on failure, and only the low byte is
        /// kept, so "300" becomes 44.
        /// </summary>
        private byte GetRawDataByte(string number)
        {
            int result = 0;
            int.TryParse(number, out result);

            return (byte)result;
        }

        private void AddRawCardData(List<byte> payload, string rawData)
        {
            List<byte> dataList = new List<byte>();

            string[] splitData = String.IsNullOrEmpty(rawData) ? null : rawData.Split('.');

            // Populate 6 byte packed array

            for (int i = 6; i >= 1; i--)
            {
                if (splitData != null && i < splitData.Length)
                {
                    dataList.Add(GetRawDataByte(splitData[i]));
                }
                else
                {
                    dataList.Add(0);
                }
            }

            // Parity setting

            if (splitData != null && splitData.Length > 0)
            {
                dataList.Add(GetRawDataByte(splitData[0]));
            }
            else
            {
                dataList.Add(0);
            }

            payload.AddRange(dataList);
        }

        private void AddNacRawCardData(List<byte> payload, string rawData)
        {
            List<byte> dataList = new List<byte>();

            string[] splitData = String.IsNullOrEmpty(rawData) ? null : rawData.Split('.');

            if (splitData != null && splitData.Length > 0)
            {
                dataList.Add(GetRawDataByte(splitData[0])); // Parity setting
            }
            else
            {
                dataList.Add(0);
            }

            // Populate 6 byte packed array

            for (int i = 6; i >= 1; i--)
            {
                if (splitData != null && i < splitData.Length)
                {
                    dataList.Add(GetRawDataByte(splitData[i]));
                }
                else
                {
                    dataList.Add(0);
                }
            }

            // 10 bytes filled with 0

            for (int i = 0; i < 10; i++)
            {
                dataList.Add(0);
            }

            payload.AddRange(dataList);
        }

        private void AddPinLenth(List<byte> payload, string userPinCode)
        {
            if (userPinCode != null)
                payload.Add((byte)userPinCode.Length);
            else
                payload.Add(0);
        }

        /// <summary>
        /// The PIN is converted to BCD by TcUtility with a size of 10; NAC models put the length
        /// byte before the BCD bytes, other models after them.
        /// </summary>
        private void AddUserPin(List<byte> payload, string userPinCode)
        {
            List<byte> pinList = TcUtility.ConvertStrToBCD(userPinCode, 10);

            if (TcUtility.IsNACModel(_nodeType))
            {
                AddPinLenth(payload, userPinCode);

                payload.AddRange(pinList);
            }
            else
            {
                payload.AddRange(pinList);

                AddPinLenth(payload, userPinCode);
            }
        }

        /// <summary>
        /// Packs a date and time into one 32-bit value sent low byte first: seconds in bits 0-5,
        /// minutes 6-11, hours 12-16, day 17-21, month from bit 22 and years since 2000 from bit
        /// 26. The year is masked to 5 bits, so only 2000 to 2031 fit, and a null date sends four
        /// zero bytes.
        /// </summary>
        private void AddProtocolDate(List<byte> payload, DateTime? dateTime)
        {
            int dateValue = 0;

            if (dateTime.HasValue)
            {
                // if timezone is not set then we do not have areas in timesone to calculate so use UTC and let SQL update convert to local timezone
                var startEndTime = !string.IsNullOrWhiteSpace(_commsConnection.TimezoneId) ?
                        TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dateTime.Value, _commsConnection.TimezoneId) : dateTime.Value;

                // For example, 2024-03-15 10:30:45 gives 45 + (30<<6) + (10<<12) + (15<<17) +
                // (3<<22) + (24<<26) = 1625204653.
                dateValue = (startEndTime.Second & 0x3F);
                dateValue |= (startEndTime.Minute & 0x3F) << 6;
                dateValue |= (startEndTime.Hour & 0x1F) << 12;
                dateValue |= (startEndTime.Day & 0x1F) << 17;
                dateValue |= (startEndTime.Month & 0x1F) << 22;
                dateValue |= ((startEndTime.Year - 2000) & 0x1F) << 26;
            }

            payload.Add((byte)dateValue);
            payload.Add((byte)(dateValue >> 8));
            payload.Add((byte)(dateValue >> 16));
            payload.Add((byte)(dateValue >> 24));
        }

        /// <summary>
        /// Updates UserNo on this credential's existing row for the controller, or inserts one with
        /// the current local time and tenant, then saves at once so the next
        /// GetNextAvailableUserNumber in the same run sees it.
        /// </summary>
        protected async Task AddUserNumber(int credentialId, int userNo)
        {
            UserNumber userNumber = await _dbContext.UserNumbers
                .FirstOrDefaultAsync(x => x.CredentialId == credentialId && x.ControllerId == _controllerId);
            
            if (userNumber == null)
            {
                userNumber = new UserNumber
                {
                    ControllerId = _controllerId,
                    UserNo = userNo,
                    CreationTime = DateTime.Now,
                    CredentialId = credentialId,
                    TenantId =  _tenantId
                };
                await _dbContext.UserNumbers.AddAsync(userNumber);
            }
            else
                userNumber.UserNo = userNo;

            await _dbContext.SaveChangesAsync();
        }

        protected async Task RemoveUserNumber(int userNo)
        {
            // The delete runs directly in the database, filtered by tenant, controller and number,
            // without loading tracked entities; SaveChangesAsync then writes only whatever other
            // changes the context is tracking.
            string sql = "delete from UmsUserNumber where TenantId=@TenantId and ControllerId=@ControllerId and UserNo=@UserNo";
            object[] sqlParameters =
            {
                new Microsoft.Data.SqlClient.SqlParameter("@TenantId", this._tenantId),
                new Microsoft.Data.SqlClient.SqlParameter("@ControllerId", this._controllerId),
                new Microsoft.Data.SqlClient.SqlParameter("@UserNo", userNo)
            };
            await _dbContext.Database.ExecuteSqlRawAsync(sql, sqlParameters);

            await _dbContext.SaveChangesAsync();
        }

        protected async Task<long?> GetAccessGroups(UserPacket user)
        {
            // Looks up the credential's row for the _devGroup device and returns its
            // DoorAccessGroup, or null when the credential has no row for that device.
            var doorAccess = _dbContext.CredentialDevices.Where(i => user.CardId == i.CredentialId && _devGroup.Id == i.DeviceId);

            if (await doorAccess.AnyAsync())
                return await doorAccess.Select(x => x.DoorAccessGroup).FirstAsync();

            return null;
        }

        protected async Task<ErrorCode> SendOneUser(UserPacket user)
        {
            ErrorCode ErC = ErrorCode.Success;

            user.StartDate = CommonHelper.ApplyUtcDateTimeKind(user.StartDate);
            user.EndDate = CommonHelper.ApplyUtcDateTimeKind(user.EndDate);

            // Access groups already on the packet are kept; only missing ones are read from the
            // database.
            user.PanelAccessGroups ??= await GetAccessGroups(user);

            // Only a Normal credential with access groups is written to the panel; any other user
            // that holds a number is deleted instead, and a Suspended user keeps its number
            // record.
            if (user.Status == CredentialStatus.Normal && user.PanelAccessGroups != null)
            {
                // Null or 0 means no slot yet; a new number is saved to the database straight
                // away, and 0 back from GetNextAvailableUserNumber means the panel is full.
                if (user.UserNo == null || user.UserNo == 0)
                {
                    user.UserNo = await GetNextAvailableUserNumber();
                    if (user.UserNo>0)
                        await AddUserNumber(user.CardId, user.UserNo.Value);
                }

                if (user.UserNo > 0)
                {
                    await RaiseSendingUserEventAsync(EventCode.UserSendingEvent, user);
                    ErC = await SendUserPacketAsync(user);
                }
                else
                {
                    // Full panel: a limit event naming the user is raised and a warning logged,
                    // but Success is returned, so the rest of the list is still sent.
                    int limitUsers = _commsConnection.GetConnectionInfo().UserCapacity;
                    await RaiseSendingEventAsync(EventCode.PanelUserLimitReached, reason: $"[{user.PanelUserName}] limit {limitUsers}");
                    _logger.LogWarning($"Unable to allocate user number for controller {_controllerId}");
                }
            }
            else if (user.UserNo > 0)
                ErC = await DeleteUserCconfig(user, user.Status != CredentialStatus.Suspended);

            return ErC;
        }

        protected async Task<ErrorCode> SendUsers(List<UserPacket> users)
        {
            ErrorCode erc = ErrorCode.Success;

            // Users are sent one at a time in list order and each call replaces erc, so the result
            // is the last user's code, or Success for an empty list.
            foreach (var user in users)
            {
                erc = await SendOneUser(user);
            }

            return erc;
        }
    }
}
