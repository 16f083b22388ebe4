/*
 * Checks timezone, holiday and license limits before enrollment work, and supplies
 * credential-group queries for bulk selection. The holiday and timezone checks load the device and
 * pick a cap from its panel model. When the assignment limit allows, they register a background
 * assignment that starts once the current unit of work completes, store the controller, user and
 * operator region in instance fields, prepare the selected list and return a final limit check.
 * When the limit check fails, they send a toast to the current user and return false. The license
 * check counts existing controllers of the relevant kind and throws if enrolling more would exceed
 * the licensed module count.
 */
using Abp.Domain.Repositories;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService
    {
        public async Task<bool> HaveHolidayTimezoneWithinLimit(int controllerId)
        {
            Device device = await _deviceRepository.GetAsync(controllerId);
            // NAC models, as decided by TcUtility, get a cap of 100 holiday timezones and every
            // other model gets 24.
            int maxTimezoneAllowed = TcUtility.IsNACModel((PanelModel)device.Model) ? 100 : 24;
            if (await CheckAssignmentLimit(controllerId, DeviceType.Holiday, 1, maxTimezoneAllowed))
            {
                // The handler is attached to the current unit of work, so the background
                // assignment starts only after that unit of work completes, not inside this call.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await Task.Factory.StartNew(AssignSelectedHolidaysBackground, CancellationToken.None);
                };
                #region Set Common data for Background Task
                // These fields are assigned after the handler is registered but before the method
                // returns.
                this._controllerId = controllerId;
                this._userId = (int)GetCurrentUser().Id;
                var userRegionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(this._userId);
                // The operator's region ids are reduced to the single internally generated region.
                this._operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(userRegionIds);
                #endregion
                await PrepareSelectedList(DeviceType.ControllerToEnrollHolidayCredentialGroup);
                // The returned value comes from a second check against the same cap, made after
                // the selected list has been prepared.
                return await CheckForLimit(DeviceType.Holiday, maxTimezoneAllowed);
            }
            await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
            {
                UserId = (int)GetCurrentUser().Id,
                TenantId = this._tenantId,
                ResourceTextMessage = "UnableToAssignHoliday"
            });
            return false;
        }
        public async Task<bool> HaveTimezoneWithinLimit(int controllerId)
        {

            Device device = await _deviceRepository.GetAsync(controllerId);
            // Unlike the holiday check, the cap here comes from WmsTimezonesAppService for the
            // panel model.
            int maxTimezoneAllowed = WmsTimezonesAppService.GetMaxTimezoneAllowed((PanelModel)device.Model);
            if (await CheckTimezoneAssignmentLimit(controllerId, DeviceType.Timezone, 1, maxTimezoneAllowed))
            {

                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await Task.Factory.StartNew(AssignSelectedTimezonesBackground, CancellationToken.None);
                };

                #region Set Common data for Background Task
                this._controllerId = controllerId;
                this._userId = (int)GetCurrentUser().Id;
                var userRegionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(this._userId);
                this._operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(userRegionIds);
                #endregion
                await PrepareSelectedList(DeviceType.ControllerToSetTimezone);
                return await CheckForLimit(DeviceType.Timezone, maxTimezoneAllowed);

            }
            await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
            {
                UserId = (int)GetCurrentUser().Id,
                TenantId = this._tenantId,
                ResourceTextMessage = "UnableToAssignTimezone"
            });
            return false;
        }

        public async Task CheckControllersLimit(DeviceType pendingType, int numberControllerToEnroll)
        {
            // ACR8 and ACR8e controllers count against the Lift module for evacuation floor
            // controllers. All other controllers, including those with no model, count against the
            // Controller module.
            var nacModels = new List<PanelModel>() { PanelModel.ACR8, PanelModel.ACR8e };
            int numberOfexist = 0;
            ModuleType moduleType = ModuleType.Controller;

            if (pendingType == DeviceType.FloorControllerToSetEvacuation)
            {
                moduleType = ModuleType.Lift;
                numberOfexist = await _deviceRepository.CountAsync(x => x.Type == DeviceType.Controller && x.Model != null
                 && nacModels.Contains((PanelModel)x.Model));
            }
            else
            {
                // For example, with 5 non-ACR8 controllers, enrolling 3 under a license value of 7
                // gives 8 > 7, so the check throws.
                numberOfexist = await _deviceRepository.CountAsync(x => x.Type == DeviceType.Controller
                 && (x.Model == null || !nacModels.Contains((PanelModel)x.Model)));
            }

            var licenseInfo = await _licenseAppService.GetLicenseInfo();
            bool licenseCountFound = false;
            if (licenseInfo.Modules != null)
            {
                var moduleInfo = licenseInfo.Modules.FirstOrDefault(x => x.Id == (int)moduleType);
                if (moduleInfo != null)
                {
                    // int.Parse throws a FormatException if the module value is not numeric.
                    int maximumCount = int.Parse(moduleInfo.Value);
                    // Equality is allowed: existing plus requested may reach the maximum but not
                    // exceed it.
                    if (numberOfexist + numberControllerToEnroll > maximumCount)
                    {
                        // The message and detail keys are chosen by the same pending type that
                        // chose the module.
                        string errorMessage = pendingType == DeviceType.FloorControllerToSetEvacuation ? L("MaximumNAC_Error_Message") : L("MaximumControllerCount_Error_Message");
                        string errorDetail = pendingType == DeviceType.FloorControllerToSetEvacuation ? L("MaximumNACCount_Error_Detail", maximumCount) : L("MaximumControllerCount_Error_Detail", maximumCount);
                        throw new UserFriendlyException(errorMessage, errorDetail);
                    }
                    licenseCountFound = true;
                }

            }
            // A null module list, or no module whose id matches the module type, is reported as
            // unlicensed.
            if (licenseCountFound == false)
                throw new UserFriendlyException(L("SystemIsUnlicensed"));
            return;
        }

        public async Task<IQueryable<CredGroupForViewDto>> GetAllForControllerAllSelection(ListCommonInput input)
        {
            try
            {
                // Without a region filter, all of the operator's regions are used. With one, only
                // the overlap is used, so a filter of [2, 9] for an operator in [1, 2] yields [2].
                var userRegionIds = input.RegionIds == null ? await _regionsAppService.GetRegionIdsByOperatorAsync((int)GetCurrentUser().Id)
                                                            : (await _regionsAppService.GetRegionIdsByOperatorAsync((int)GetCurrentUser().Id)).Intersect(input.RegionIds).ToList();

                var result = await GetCredentialGroupsView(input, userRegionIds);

                return result;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with its original stack trace.
                Logger.Error(ex.Message, ex);
                throw;
            }
        } 

        public async Task<IQueryable<CredGroupForViewDto>> GetAllForControllerAllDeSelection(ListCommonInput input)
        {
            try
            {
                // Region scoping matches the selection query, so both return credential groups
                // over the same region set.
                var userRegionIds = input.RegionIds == null ? await _regionsAppService.GetRegionIdsByOperatorAsync((int)GetCurrentUser().Id)
                                                            : (await _regionsAppService.GetRegionIdsByOperatorAsync((int)GetCurrentUser().Id)).Intersect(input.RegionIds).ToList();

                return await GetCredentialGroupsView(input, userRegionIds);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

    }
}
