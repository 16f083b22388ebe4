/*
 * Builds an audit record of edits to one user account and that user's settings. An InitUserAudit
 * overload creates the UmsAuditInfo held in the inherited _umsAuditInfo field, with the user's
 * event uid and an empty ChangeLogs list. The other methods then append ChangeLog entries of
 * field, old value and new value to that shared list, so InitUserAudit has to run before any of
 * them. Passwords and pictures are logged as "*", and missing values are logged as "None" or its
 * localized text. BeginChangeLog deletes every Password entry after its diff, so
 * AddPasswordChangeLog must be called after it.
 */
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Extensions;
using Abp.Localization;
using Abp.Organizations;
using System;
using System.Collections.Generic;
using quadavan.Authorization.Users;
using quadavan.Authorization.Users.Dto;
using quadavan.Authorization.Users.Profile.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text.Json;

namespace quadavan.Auditing
{
    public class UserAuditHelper : AuditHelper
	{
        public UserAuditHelper() : base()
        {
        }

        public UserAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// Replaces any earlier record with a fresh one, so entries added before this call are
        /// dropped. The uid is built from DeviceType.USER, 0 and the id cast to int; in the default
        /// unchecked context, ids above int.MaxValue keep only their low 32 bits. A null or empty
        /// userName is stored as "Operator".
        /// </summary>
        public void InitUserAudit(long userId, int operatorId, string userName, DbActionType dbActionType = DbActionType.Modified)
        {
            string eventUid = UidHelper.BuildDeviceUid(DeviceType.USER, 0, (int)userId);
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = operatorId,
                DeviceName = userName.IsNullOrEmpty() ? "Operator" : userName,
                EventUid = eventUid,
                DeviceType = DeviceType.USER,
                DbActionType = dbActionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }

        /// <summary>
        /// The id comes from input when input is not null, even if input.Id is null, and from user
        /// otherwise. The name always comes from user. For example, input with Id 7 and a null user
        /// gives id 7 with the name "Operator". With no id, nothing is initialized and the previous
        /// record stays in place.
        /// </summary>
        public void InitUserAudit(UserEditDto input, User user, int operatorId, DbActionType dbActionType = DbActionType.Modified)
		{
			long? userId = input == null ? user == null ? null : user.Id : input.Id;
            if (userId != null && userId.HasValue)
            {
                InitUserAudit(userId.Value, operatorId, user?.FullName, dbActionType);
            }
        }

        /// <summary>
        /// A null user, or one without an id, leaves the current record unchanged.
        /// </summary>
        public void InitUserAudit(User user, int operatorId, DbActionType dbActionType = DbActionType.Modified)
        {
		    long? userId = user?.Id == null ? null : user.Id;
            if (userId != null && userId.HasValue)
            {
                InitUserAudit(userId.Value, operatorId, user.FullName, dbActionType);
            }
        }


        /// <summary>
        /// Serializes the stored user, converted to a UserEditDto, and the input, and passes both
        /// to the base DoJsonDiff only when AreEqual reports a difference. Any Password entries are
        /// removed afterwards, including ones added earlier. This keeps the password text out of
        /// the log.
        /// </summary>
        public void BeginChangeLog(UserEditDto input, User user)
        {
            UserEditDto dto = Convert(user);
			if (!AreEqual(input, user))
			{
                this.DoJsonDiff(JsonSerializer.Serialize(dto), JsonSerializer.Serialize(input), "");				

			}
			_umsAuditInfo.ChangeLogs = _umsAuditInfo.ChangeLogs.Where(ci => ci.Field != "Password").ToList();
		}
		/// <summary>
		/// Adds one masked entry, with both values "*", when the two strings differ.
		/// </summary>
		public void AddPasswordChangeLog(string newPassword, string oldPassword)
		{
			if (newPassword != oldPassword)
			{
				_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Password", Old = "*", New = "*" });
			}
		}

		public void AddOrganizationUnitsChangesLog(List<long> organizationUnits1, 
					List<UserOrganizationUnit> organizationUnits2)
		{
		}

		/// <summary>
		/// Each role the tracker reports as added becomes an entry with Old "None", and each
		/// removed role becomes one with New "None". Role names are matched with ordinal string
		/// equality through AreEqual(string, string).
		/// </summary>
		public void AddRoleChangesLog(string[] newRoleNames, List<string> oldRoleNames)
		{
			ChangesTracker<string, string> changesTracker = new ChangesTracker<string, string>(oldRoleNames, newRoleNames,
				AreEqual);
			IEnumerable<string> addedItemsList = changesTracker.AddedItems;
			if (addedItemsList != null)
				foreach (string roleName in addedItemsList)
					_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Role", Old = "None", New = roleName });

			IEnumerable<string> removedItemsList = changesTracker.RemovedItems;
			if (removedItemsList != null)
				foreach (string roleName in removedItemsList)
					_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Role", Old = roleName, New = "None" });
		}


		/// <summary>
		/// Returns null for a null user. The copy includes Password, so the JSON diff in
		/// BeginChangeLog can produce Password entries that it then removes.
		/// </summary>
		public static UserEditDto Convert(User user)
		{
			if (user != null)
				return new UserEditDto
				{
					Id = user.Id,
					Name = user.Name,
					Surname = user.Surname,
					UserName = user.UserName,
					Password = user.Password,
					EmailAddress = user.EmailAddress,
					PhoneNumber = user.PhoneNumber,
					IsActive = user.IsActive,
					ShouldChangePasswordOnNextLogin = user.ShouldChangePasswordOnNextLogin,
					IsTwoFactorEnabled = user.IsTwoFactorEnabled,
					IsLockoutEnabled = user.IsLockoutEnabled,
					UseReservedSeat = user.UseReservedSeat
				};
			return null;
		}
		/// <summary>
		/// Equality is decided by ten fields only. Id and UseReservedSeat are not compared, so a
		/// difference in just those fields does not trigger the diff.
		/// </summary>
		public static bool AreEqual(UserEditDto u2, User u)
		{
			return u2.Name == u.Name && u2.Surname == u.Surname && u2.UserName == u.UserName &&
				u2.EmailAddress == u.EmailAddress && u2.PhoneNumber == u.PhoneNumber && u2.Password == u.Password &&
				u2.IsActive == u.IsActive &&
				u2.ShouldChangePasswordOnNextLogin == u.ShouldChangePasswordOnNextLogin
				&& u2.IsTwoFactorEnabled == u.IsTwoFactorEnabled && u2.IsLockoutEnabled == u.IsLockoutEnabled;
		}

		public static bool AreEqual(string a, string b)
		{
			return a == b;
		}
		/// <summary>
		/// Permissions count as equal when their Name values match.
		/// </summary>
		public static bool AreEqual(Permission a, Permission b)
		{
			return a.Name == b.Name;
		}

		/// <summary>
		/// Added and removed permissions are logged like roles. Each updated pair is logged with
		/// Item1's name as Old and Item2's name as New.
		/// </summary>
		internal void AddUserPermissionChangesLog(IReadOnlyList<Permission> oldPermissions, IEnumerable<Permission> newPermissions)
		{
			ChangesTracker<Permission, Permission> changesTracker = new ChangesTracker<Permission, Permission>(oldPermissions, newPermissions,AreEqual);
			IEnumerable<Permission> addedItemsList = changesTracker.GetAddedItemsList();
			if (addedItemsList != null)
				foreach (Permission permission in addedItemsList)
					_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Permission", Old = "None", New = permission.Name });

			IEnumerable<Permission> removedItemsList = changesTracker.GetRemovedItemsList();
			if (removedItemsList != null)
				foreach (Permission permission in removedItemsList)
					_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Permission", Old = permission.Name, New = "None" });

			foreach (Tuple<Permission, Permission> updatedPermission in changesTracker.GetUpdatedItemsList())
				_umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Permission", Old = updatedPermission.Item1.Name, New = updatedPermission.Item2.Name });
		}



		/// <summary>
		/// Either list may be null and is then skipped. For example, added ["North"] with removed
		/// ["South"] gives a North entry from "None" and a South entry to "None".
		/// </summary>
		public void AddRegionChangesLog(List<string> addedReg, List<string> removedReg)
        {
             if (addedReg != null) {
                 foreach (var reg in addedReg)
                 {
                     _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Region", Old = "None", New = reg });
                 }
             }
             if (removedReg != null) {
                 foreach (var reg in removedReg)
                 {
                     _umsAuditInfo.ChangeLogs.Add(new ChangeLog { Field = "Region", Old = reg, New = "None" });
                 }
             }
        }

		/// <summary>
		/// Nothing is logged for a null input. With no stored preference, every setting is logged
		/// as a new value; otherwise only the settings that changed are logged.
		/// </summary>
		internal void AddOperatorSettingsChangesLog(Operator? preference, OperatorSetttingsDto input)
        {
            if(input is not null)
            {
                if(preference is not null)
                {
                    this.LogOperatorPreferenceModification(preference, input);
                }
                else
                {
                    this.LogOperatorPreferenceAddition(input);
                }
            }
        }

        private void LogOperatorPreferenceModification(Operator preference, OperatorSetttingsDto input)
        {
            if (preference.HideQuickStartGuide != input.HideQuickStartGuide)
            {
                this._umsAuditInfo.ChangeLogs.Add(new()
                {
                    Field = "HideQuickStartGuide",
                    Old = $"{preference.HideQuickStartGuide}",
                    New = $"{input.HideQuickStartGuide}"
                });
            }
            
            if (preference.AlarmSoundPreference != input.AlarmSoundPreference)
            {
                this._umsAuditInfo.ChangeLogs.Add(new()
                {
                    Field = "AlarmSoundPreference",
                    Old = $"{preference.AlarmSoundPreference}",
                    New = $"{input.AlarmSoundPreference}"
                });
            }
            
            // A change is logged only when the stored timeout is non-zero. Going from 0 to 30, for
            // instance, adds no entry.
            if (preference.AlarmSnoozeTimeout != input.AlarmSnoozeTimeout && preference.AlarmSnoozeTimeout != 0)
            {
                this._umsAuditInfo.ChangeLogs.Add(new()
                {
                    Field = "AlarmSnoozeTimeout",
                    Old = $"{preference.AlarmSnoozeTimeout}",
                    New = $"{input.AlarmSnoozeTimeout}"
                });
            }
            
            // A map id of 0 is shown as the localized "None", and a map whose name lookup returns
            // null is shown as "". For example, a change from 0 to 5 is logged as "None" to the
            // name of device 5.
            if (preference.DefaultMapId != input.DefaultMapId)
            {
                this._umsAuditInfo.ChangeLogs.Add(new()
                {
                    Field = "DefaultMap",
                    Old = preference.DefaultMapId != 0 ? AuditHelper.GetDeviceNameById(preference.DefaultMapId) ?? ""
                                                                   : _localizationSource.GetString("None"),
                    New = input.DefaultMapId != 0 ? AuditHelper.GetDeviceNameById(input.DefaultMapId) ?? ""
                                                                  : _localizationSource.GetString("None")
                });
            }
        }

        /// <summary>
        /// Three entries are always written with Old set to the localized "None". The DefaultMap
        /// entry is added as a fourth only for a positive map id.
        /// </summary>
        private void LogOperatorPreferenceAddition(OperatorSetttingsDto input)
        {
            this._umsAuditInfo.ChangeLogs.Add(new()
            {
                Field = "HideQuickStartGuide",
                Old = _localizationSource.GetString("None"),
                New = $"{input.HideQuickStartGuide}"
            });
            
            this._umsAuditInfo.ChangeLogs.Add(new()
            {
                Field = "AlarmSoundPreference",
                Old = _localizationSource.GetString("None"),
                New = $"{input.AlarmSoundPreference}"
            });
            
            this._umsAuditInfo.ChangeLogs.Add(new()
            {
                Field = "AlarmSnoozeTimeout",
                Old = _localizationSource.GetString("None"),
                New = $"{input.AlarmSnoozeTimeout}"
            });
            
            if(input.DefaultMapId > 0){
                this._umsAuditInfo.ChangeLogs.Add(new()
                {
                    Field = "DefaultMap",
                    Old = _localizationSource.GetString("None"),
                    New = input.DefaultMapId != 0 ? AuditHelper.GetDeviceNameById(input.DefaultMapId) ?? ""
                                                                 : _localizationSource.GetString("None")
                });
            }
        }

        /// <summary>
        /// Nothing is logged unless both arguments are non-null. Only name, surname, email and user
        /// name are compared, and null values are written as "". Name is logged under the label
        /// "FirstName".
        /// </summary>
        internal void AddUserSettingChangesLog(User? user, CurrentUserProfileEditDto input)
        {
           if(user is not null && input is not null){
                if(user.Name != input.Name){
                    _umsAuditInfo.ChangeLogs.Add(new () { Field = "FirstName", Old = user.Name ?? "", New = input.Name ?? "" });
                }

                if(user.Surname != input.Surname){
                    _umsAuditInfo.ChangeLogs.Add(new () { Field = "Surname", Old = user.Surname ?? "", New = input.Surname ?? ""});
                }

                if(user.EmailAddress != input.EmailAddress){
                    _umsAuditInfo.ChangeLogs.Add(new () {Field = "EmailAddress", Old = user.EmailAddress ?? "", New = input.EmailAddress ?? ""});
                }

                if(user.UserName != input.UserName){
                    _umsAuditInfo.ChangeLogs.Add(new () {Field = "UserName", Old = user.UserName ?? "", New =  input.UserName ?? ""});
                }
            }
        }

        /// <summary>
        /// With no previous picture (null), the new one is always logged. Otherwise an entry is
        /// added only when the ids differ, and both values are masked as "*".
        /// </summary>
        internal void AddProfilePictureChangeLog(Guid? profilePictureId, Guid newPictureId)
        {
            if(profilePictureId is null || (profilePictureId.Value != newPictureId))
            {
                _umsAuditInfo.ChangeLogs.Add(new(){Field = "ProfilePicture", Old = "*", New = "*"});
            }
        }

        /// <summary>
        /// Logs the removal as a masked old value going to the localized "None".
        /// </summary>
        internal void LogProfilePictureDeletion()
        {
            _umsAuditInfo.ChangeLogs.Add(new()
            {
                Field = "ProfilePicture",
                Old = "*",
                New = _localizationSource.GetString("None")
            });
        }
    }
}
