/*
 * Shared helpers for application services: they raise database, controller and operator-action
 * events through the event service client, decide which device commands and roles the current user
 * may use, limit lookups to the regions the user may see, and filter permissions by the license.
 * Device types are read from UIDs with UidHelper, and each type's command list comes from
 * _serviceResourceManager. Region checks read the user's login permission info from
 * _servicePermissionManager. In that info, FullAccess lifts all limits; otherwise RegionIds bounds
 * what is allowed. Most helpers read the current session user, so they expect a logged-in user.
 */
using AutoMapper;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using Abp;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.ObjectMapping;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using quadavan.Authorization;

namespace quadavan
{
    /// <summary>
    /// Derive your application services from this class.
    /// </summary>
    public abstract class LordavoAppServiceBase : quadavanAppServiceBase
    {
        /// <summary>
        /// Supplies the per-device-type command lists used by GetSupportedCommands and
        /// IsPermissionGranted. The field below supplies the login permission info and sub-regions
        /// used by the region helpers.
        /// </summary>
        protected IServiceResourceManager _serviceResourceManager;
        protected IServicePermissionManager _servicePermissionManager;

        protected LordavoAppServiceBase()
        {
        }

        /// <summary>
        /// Same as the overload below, but takes the operator and tenant from the current session.
        /// </summary>
        protected virtual async Task<bool> RaiseDbActionEventAsync(DeviceType deviceType, DbActionType dbActionType, int id, string name, int? regionId = null)
        {
            return await RaiseDbActionEventAsync(deviceType, dbActionType, id, name, AbpSession.UserId, AbpSession.TenantId, regionId);
        }

        protected virtual async Task<bool> RaiseDbActionEventAsync(DeviceType deviceType, DbActionType dbActionType, int id, string name, long? userId, int? tenantId, int? regionId = null)
        {
            // The middle argument of the UID is always 0, so the UID is built only from the device
            // type and the entity id.
            string deviceUid = UidHelper.BuildDeviceUid(deviceType, 0, id);
            // The entity name travels in ParentUid, and the event code is always SystemDatabase.
            // The kind of database action is carried only as text in ControllerInfo.
            var eventCosInfo = new EventCosInfo
            {
                DeviceUid = deviceUid,
                ParentUid = name,
                RegionId = regionId,
                OperatorId = userId,
                TenantId = tenantId,
                EventCode = EventCode.SystemDatabase,
                EventInfoData = new EventInfoData()
            };
            eventCosInfo.EventInfoData.ControllerInfo = dbActionType.ToString();
            return await EventServiceClient.RaiseOperatorDbEventAsync(eventCosInfo);
        }

        /// <summary>
        /// Controller events always use a GW-type UID built from controllerId. The optional reason
        /// is stored in OtherInfo and stays null when it is not given.
        /// </summary>
        protected Task RaiseControllerEventAsync(EventCode eventCode, int controllerId, string reason = null)
        {
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.GW, 0, controllerId);
            var eventCosInfo = new EventCosInfo
            {
                DeviceUid = deviceUid,
                EventCode = eventCode,
                ControllerId = controllerId,
                EventInfoData = new EventInfoData()
            };
            eventCosInfo.EventInfoData.OtherInfo = reason;
            return EventServiceClient.RaiseEventAsync(eventCosInfo, false);
        }

        protected Task<bool> RaiseActionEventAsync(ControlCommand controlCommand, string uid, string extraInfo = null)
        {
            // The operator id comes from GetCurrentUser, not from the session id directly.
            long userId = GetCurrentUser().Id;
            return EventServiceClient.RaiseOperatorActionEventAsync(userId, controlCommand, uid, extraInfo);
        }

        protected IList<SupportCommandInfo> GetSupportedCommands(string uid)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(uid);
            return _serviceResourceManager.GetCommandList(deviceType);
        }

        /// <summary>
        /// Returns false when the device type has no command list or the list lacks the requested
        /// command. Otherwise the result depends only on that command's Permission. If a command is
        /// listed twice, the first entry wins.
        /// </summary>
        protected bool IsPermissionGranted(DeviceCommandAction input)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(input.DeviceUid);
            IList<SupportCommandInfo> commands = _serviceResourceManager.GetCommandList(deviceType);
            if (commands != null)
            {
                SupportCommandInfo command = commands.FirstOrDefault(x => x.ControlCommand == input.ControlCommand);
                if (command != null)
                {
                    return PermissionChecker.IsGranted(command.Permission);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null to mean no region limit, which happens only for a full-access user with no
        /// filter. Otherwise it returns the list of region ids the caller should filter by.
        /// </summary>
        protected async Task<List<int>> GetRegionIdsFilterAsync(int? regionIdFilter = null)
        {
            var user = await UserManager.FindByIdAsync(AbpSession.GetUserId().ToString());
            if (user == null)
            {
                throw new Exception("There is no current user!");
            }

            var userPermissionInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(user.Id);

            // A positive filter outside the user's RegionIds is rejected unless the user has full
            // access. Example: RegionIds [2, 3] with filter 5 throws, while filter 3 passes.
            if (!userPermissionInfo.FullAccess && ((regionIdFilter ?? 0) > 0) && !userPermissionInfo.RegionIds.Contains((int)regionIdFilter))
            {
                throw new UserFriendlyException((int)ServiceCore.Shared.ErrorCode.UnauthorisedAction, L("UnauthorisedAction"));
            }

            // Null and 0 both mean no filter was asked for, so the user's own regions apply. The
            // list is copied so callers can change it without touching the permission info.
            if (regionIdFilter == null || regionIdFilter == 0)
            {
                if (userPermissionInfo.FullAccess)
                {
                    return null;
                }

                return new List<int>(userPermissionInfo.RegionIds);
            }
            else
            {
                // With a filter, the result is the filtered region followed by its sub-regions.
                // Example: filter 3 with sub-regions 7 and 8 gives [3, 7, 8].
                var viewableRegionIds = new List<int>();
                viewableRegionIds.Add((int)regionIdFilter);
                var subRegionIds = await _servicePermissionManager.GetSubRegionsAsync((int)regionIdFilter, true);
                viewableRegionIds.AddRange(subRegionIds);
                return viewableRegionIds;
            }
        }

        /// <summary>
        /// Keeps each tenancy-filtered permission that the license allows and that the current user
        /// holds. Admin users are treated as holding every licensed permission.
        /// </summary>
        protected async Task<IReadOnlyList<Permission>> GetAllLicensedPermissions(ILicenseAppService licenseAppService, IRepository<Role> roleRepository, IRepository<Abp.Authorization.Users.UserRole, long> userRoleRepository)
        {
            var permissions = PermissionManager.GetAllPermissions(tenancyFilter: true);
            List<Permission> licensedPermissions = new List<Permission>();

            var licInfo = await licenseAppService.GetLicenseInfo();
            // The license counts as valid when Edition is above 0. A RestApis module with a
            // positive integer value can also make it valid.
            var hasValidLicense = licInfo.Edition > 0;

            bool hasValidFramework = false;
            bool isAdmin = IsAdminUser(roleRepository, userRoleRepository);

            // Once a flag turns true it is not checked again. A value that fails to parse, or a
            // value of 0, leaves the flag unchanged, so a later module can still set it.
            if (licInfo.Modules != null)
            {
                foreach (var module in licInfo.Modules)
                {
                    int moduleValue;
                    if (!hasValidLicense)
                    {
                        if (module.ModuleType == ModuleType.RestApis)
                        {
                            if (int.TryParse(module.Value, out moduleValue))
                            {
                                hasValidLicense = moduleValue > 0;
                            }
                        }
                    }

                    if (!hasValidFramework)
                    {
                        if (module.ModuleType == ModuleType.ExternalApi || module.ModuleType == ModuleType.UiTheme)
                        {
                            if (int.TryParse(module.Value, out moduleValue))
                            {
                                hasValidFramework = moduleValue > 0;
                            }
                        }
                    }
                }
            }

            // A positive ExternalApi or UiTheme module is not enough on its own; Edition must also
            // be above 0. Example: Edition 0 with ExternalApi "1" leaves hasValidFramework false,
            // but RestApis "1" still makes hasValidLicense true.
            if (hasValidFramework)
            {
                hasValidFramework = licInfo.Edition > 0;
            }

            foreach (var permission in permissions)
            {
                // Skips the two alarm permissions when there is no valid license. All other
                // permissions pass this check.
                if (!(!(permission.Name == AppPermissions.Pages_Alarms) && !(permission.Name == AppPermissions.Pages_Administration_AlarmResponses) || hasValidLicense))
                {
                    continue;
                }

                // Skips the external API permission unless the framework check passed.
                if (!(permission.Name != AppPermissions.Pages_ExternalApis || hasValidFramework))
                {
                    continue;
                }

                if (isAdmin || IsGranted(permission.Name))
                {
                    licensedPermissions.Add(permission);
                }
            }

            return licensedPermissions;
        }

        /// <summary>
        /// True when any user-role row links the session user to a role named as the host admin
        /// static role. The join and Any run as one query.
        /// </summary>
        protected bool IsAdminUser(IRepository<Role> roleRepository, IRepository<Abp.Authorization.Users.UserRole, long> userRoleRepository)
        {
            return (from ur in userRoleRepository.GetAll()
                    join rr in roleRepository.GetAll() on ur.RoleId equals rr.Id
                    where rr.Name == StaticRoleNames.Host.Admin && ur.UserId == AbpSession.UserId
                    select ur.UserId).Any();
        }

        /// <summary>
        /// A role is allowed only if the current user holds every permission the role grants. A
        /// role that grants nothing is always allowed. Roles are read once, ordered by DisplayName,
        /// and then the granted permissions are fetched separately for each role.
        /// </summary>
        protected async Task<IList<Role>> GetAllowedRolesAsync(IQueryable<Role> query, RoleManager roleManager)
        {
            var roles = await query.OrderBy(r => r.DisplayName).ToListAsync();
            var filteredRoles = new List<Role>();
            foreach (var role in roles)
            {
                var skipThisRole = false;
                foreach (var permission in (await roleManager.GetGrantedPermissionsAsync(role)).ToArray())
                {
                    if (!IsGranted(permission.Name))
                    {
                        skipThisRole = true;
                        break;
                    }
                }

                if (!skipThisRole)
                {
                    filteredRoles.Add(role);
                }
            }
            return filteredRoles;
        }

        protected Task<IList<Role>> GetAllowedRolesAsync(RoleManager roleManager)
        {
            // Checks every role exposed by roleManager.Roles.
            return GetAllowedRolesAsync(roleManager.Roles, roleManager);
        }

        /// <summary>
        /// Throws when no permission info is found. It also throws when the user lacks full access
        /// and the entity has a region outside RegionIds. An entity with no region always passes.
        /// </summary>
        protected async Task CheckAllowedRegionPermission(int? entityRegionId)
        {
            var userPermissionInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            if (userPermissionInfo == null || !(userPermissionInfo.FullAccess || !entityRegionId.HasValue || userPermissionInfo.RegionIds.Contains(entityRegionId.Value)))
            {
                throw new UserFriendlyException((int)ServiceCore.Shared.ErrorCode.UnauthorisedAction, L("UnauthorisedAction"));
            }
        }

        /// <summary>
        /// Maps a device type to the types that match it. Only SizeClassifier and the default case
        /// include the given type itself. Example: StorageSG yields StorageLab,
        /// StorageReplacementLab and StorageCA, but not StorageSG.
        /// </summary>
        protected static List<DeviceType> GetMatchedDeviceTypes(DeviceType deviceType)
        {
            List<DeviceType> matchedDeviceTypes = [];
            switch (deviceType)
            {
                // This case combines the Storage and DevisedSerial lists and adds SizeClassifier.
                // It also leaves out the given type.
                case DeviceType.CustomizedVssSGtype1:
                    matchedDeviceTypes.Add(DeviceType.StorageLab);
                    matchedDeviceTypes.Add(DeviceType.StorageReplacementLab);
                    matchedDeviceTypes.Add(DeviceType.StorageCA);
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialLab);
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialReplacementLab);
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialCA);
                    matchedDeviceTypes.Add(DeviceType.SizeClassifier);
                    break;
                case DeviceType.StorageSG:
                    matchedDeviceTypes.Add(DeviceType.StorageLab);
                    matchedDeviceTypes.Add(DeviceType.StorageReplacementLab);
                    matchedDeviceTypes.Add(DeviceType.StorageCA);
                    break;
                case DeviceType.DevisedSerialSG:
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialLab);
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialReplacementLab);
                    matchedDeviceTypes.Add(DeviceType.DevisedSerialCA);
                    break;
                case DeviceType.AssortDispenseStation:
                    matchedDeviceTypes.Add(DeviceType.BagDispenser);
                    matchedDeviceTypes.Add(DeviceType.BagDispenserD);
                    matchedDeviceTypes.Add(DeviceType.BagDispenserL);
                    matchedDeviceTypes.Add(DeviceType.BagDispenserEuro);
                    matchedDeviceTypes.Add(DeviceType.BagDispenserU);
                    matchedDeviceTypes.Add(DeviceType.AssortStationStdType1);
                    break;
                case DeviceType.SizeClassifier:
                    matchedDeviceTypes.Add(deviceType);
                    matchedDeviceTypes.Add(DeviceType.SizeClassifierStdType1);
                    break;
                // Any type not listed above matches only itself, so the result is never empty.
                default:
                    matchedDeviceTypes.Add(deviceType);
                    break;
            }

            return matchedDeviceTypes;
        }
    }
}
