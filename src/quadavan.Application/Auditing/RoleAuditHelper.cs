/*
 * Records role changes for auditing. InitRoleAudit creates _umsAuditInfo, and the Add methods
 * append Field/Old/New entries to its ChangeLogs list, so InitRoleAudit must run first.
 * SetLocalResource must supply a localization source before AddGrantedPermissionChangeLog runs,
 * because that method uses it for the field label and for each permission's display text.
 * Permission changes are worked out by a ChangesTracker over the old and new name lists.
 */
using Abp.Authorization.Roles;
using Abp.Localization.Sources;
using System.Collections.Generic;
using System.Linq;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Roles.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class RoleAuditHelper : AuditHelper
    {
        public RoleAuditHelper()
        {

        }
        public void SetLocalResource(ILocalizationSource localizationSource)
        {
            _localizationSource = localizationSource;
        }
        public void InitRoleAudit(CreateOrUpdateRoleInput input, Role Role, int operatorId)
        {
            // The id comes from input.Role when input is given, otherwise from the stored role.
            // With no id, no audit record is created.
            int? id = input != null ? input.Role?.Id : Role?.Id;
            if (id.HasValue)
            {
                var EventUid = UidHelper.BuildDeviceUid(DeviceType.Role, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = input != null ? input.Role.DisplayName : "Role",
                    EventUid = EventUid,
                    DeviceType = DeviceType.Role,
                    DbActionType = DbActionType.Modified,
                    ChangeLogs = new System.Collections.Generic.List<ChangeLog>()
                };
            }
        }

        public void AddRoleNameChangeLog(CreateOrUpdateRoleInput input, Role role)
        {
            // Both the DTO and the stored role are needed before anything is compared.
            if (input != null && role != null)
            {
                if (input.Role.DisplayName != role.DisplayName)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "DisplayName", Old = role.DisplayName, New = input.Role.DisplayName });
                }
            }
        }
        internal void AddDefaultOptionChangeLog(CreateOrUpdateRoleInput input, Role role)
        {
            if (input != null && role != null)
            {
                if (input.Role.IsDefault != role.IsDefault)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "IsDefault",
                        Old = role.IsDefault ? "true" : "false",
                        New = input.Role.IsDefault ? "true" : "false"
                    });
                }
            }
        }
        /// <summary>
        /// Adds up to three entries, all under the same localized field label. Added names are
        /// logged with Old "None", removed names with New "None", and updated pairs with Item1 as
        /// Old and Item2 as New. Each entry lists its translated names joined with ", ".
        /// </summary>
        internal void AddGrantedPermissionChangeLog(CreateOrUpdateRoleInput input, List<string> oldGrantedPermissionNames)
        {
            var changesTracker = new ChangesTracker<string, string>(oldGrantedPermissionNames, input.GrantedPermissionNames, AreEqual);
            List<string> permissionNames = new List<string>();
            var addedItems = changesTracker.GetAddedItemsList();
            if (addedItems != null && System.Linq.Enumerable.Any(addedItems))
            {
                foreach (var item in addedItems)
                {
                    permissionNames.Add(item);
                }
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                {
                    Field = _localizationSource.GetString("GrantedPermissionNames"),
                    Old = "None",
                    New = TranslatePermissions(permissionNames)
                });
            }
            var removedItems = changesTracker.GetRemovedItemsList();
            if (removedItems != null && System.Linq.Enumerable.Any(removedItems))
            {
                // The same list is reused, so it is cleared so that added names do not carry into
                // the removed entry.
                permissionNames.Clear();
                foreach (var item in removedItems)
                {
                    permissionNames.Add(item);
                }
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                {
                    Field = _localizationSource.GetString("GrantedPermissionNames"),
                    Old = TranslatePermissions(permissionNames),
                    New = "None"
                });
            }
            var updatedItems = changesTracker.GetUpdatedItemsList();
            if (updatedItems != null && System.Linq.Enumerable.Any(updatedItems))
            {
                permissionNames.Clear();
                List<string> newPermissionNames = new List<string>();
                foreach (var item in updatedItems)
                {
                    permissionNames.Add(item.Item1);
                    newPermissionNames.Add(item.Item2);
                }
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                {
                    Field = _localizationSource.GetString("GrantedPermissionNames"),
                    Old = TranslatePermissions(permissionNames),
                    New = TranslatePermissions(newPermissionNames)
                });
            }
        }

        /// <summary>
        /// Each permission name is used as a localization key. The results are joined in input
        /// order with ", ".
        /// </summary>
        private string TranslatePermissions(List<string> permissions)
        {
            List<string> strings = new List<string>();
            foreach (var item in permissions)
            {
                strings.Add(_localizationSource.GetString(item));
            }

            return string.Join(", ", strings);
        }

        /// <summary>
        /// Plain ordinal string equality, used by the tracker to match old and new names.
        /// </summary>
        private bool AreEqual(string s1, string s2)
        {
            return s1 == s2;
        }
    }
}
