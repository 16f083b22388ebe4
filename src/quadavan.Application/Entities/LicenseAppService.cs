/*
 * Reads, applies and counts against a product license that is kept as a signed string in a device
 * row of type License. DecodeLicenseInfo turns that string into a LicenceInfoDto. GetLicenseInfo
 * checks the decoded license against this machine's fingerprint, its expiry and the running
 * product version. ApplyLicenseInfo validates a new signature, stores it and the license version
 * number, and raises an action event with a text summary. The count methods use the decoded
 * modules and device rows to report licensed and in-use seats and devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.UI;
using Abp.Domain.Uow;
using quadavan.Dto;
using quadavan.LordaVo;
using quadavan.Entities.Dtos;

using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.Service;
using System.Text.Json;
using quadavan.ServiceCore.Api;

namespace quadavan.Entities
{
    public class LicenseAppService : LordavoAppServiceBase, ILicenseAppService
    {
        /// <summary>
        /// Besides real devices, this repository holds setting rows told apart by Type: the license
        /// signature, the disk space setting and the stored license version number.
        /// </summary>
        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<Operator> _operatorRepository;
        private readonly IApiServiceManager _apiServiceManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public LicenseAppService(
              IRepository<Device> deviceRepository,
              IServiceResourceManager serviceResourceManager,
              IRepository<Operator> operatorRepository,
              IApiServiceManager apiServiceManager,
              IUnitOfWorkManager unitOfWorkManager
          )
        {
            _deviceRepository = deviceRepository;
            _operatorRepository = operatorRepository;
            _apiServiceManager = apiServiceManager;
            _serviceResourceManager = serviceResourceManager;
            _unitOfWorkManager = unitOfWorkManager;
        }


        /// <summary>
        /// Gives 0 when no system info is available, so the version checks against it then pass for
        /// any parsed license version of 0 or more.
        /// </summary>
        private int GetLordaVoVersionNumber()
        {
            int lordaVoVersionNumber = 0;
            var lordavoSystemInfo = _serviceResourceManager.GetQuadavanSystemInfo();
            if (lordavoSystemInfo != null)
            {
                lordaVoVersionNumber = UidHelper.ParseLicenseVersion(lordavoSystemInfo.QuadavanVersion);
            }
            return lordaVoVersionNumber;
        }

        /// <summary>
        /// Starts from an output marked invalid with a fixed past expiry, so a missing, blank or
        /// foreign license is reported as invalid. A signature that cannot be decoded makes
        /// DecodeLicenseInfo throw instead.
        /// </summary>
        [AbpAuthorize]
        public async Task<LicenceInfoDto> GetLicenseInfo()
        {
            LicenceInfoDto output = new LicenceInfoDto();
            string installationId = CryptoPrivate.GetMachineFingerprint();
            output.InstallationId = installationId;
            output.LicenseExpiry = new DateTime(2020, 1, 1);
            output.LastModified = new DateTime(2020, 1, 1);
            output.LicenseInvalid = true;
            var licenseDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.License);

            if (licenseDevice != null && string.IsNullOrWhiteSpace(licenseDevice.Identity) == false)
            {
                LicenceInfoDto licInfo = DecodeLicenseInfo(licenseDevice.Identity);
                // A license is accepted for the current fingerprint or for one the crypto helper
                // recognises as previously generated. Either way the reported InstallationId is
                // replaced with the current fingerprint.
                if (installationId == licInfo.InstallationId ||
                    CryptoPrivate.IsPreviousGeneratedInstallationId(licInfo.InstallationId))
                {
                    output = licInfo;
                    output.InstallationId = installationId;
                    foreach (var module in output.Modules)
                    {
                        module.Name = L(module.ModuleType.DeclaredName());
                    }
                    output.LicenseExpired = output.LicenseExpiry < DateTime.Now;
                    // Expiry is checked first; the version check below runs only for unexpired
                    // licenses.
                    output.LicenseInvalid = output.LicenseExpired;

                    if (output.LicVer.IsNullOrEmpty())
                    {
                        // A license with no version is treated as version 2.0 before parsing.
                        output.LicVer = "2.0";
                    }
                    int licVerNumber = UidHelper.ParseLicenseVersion(output.LicVer);
                    if (!output.LicenseInvalid)
                    {
                        int wmsVerNumber = GetLordaVoVersionNumber();
                        // Example: product version number 4 and license version number 3 give an
                        // invalid license; equal numbers stay valid.
                        output.LicenseInvalid = wmsVerNumber > licVerNumber;
                    }
                    // LicVer is returned as the parsed number rather than the original text.
                    output.LicVer = $"{licVerNumber}";
                }
            }
            // The service status flags are filled in whether or not a license was found.
            output.IsCommServiceRunning = !await NotificationServiceClient.IsLordaVoCommServiceOfflineAsync(1);
            output.IsEventServiceRunning = !await NotificationServiceClient.IsLordaVoEventServiceOfflineAsync(1);
            var diskSpaceSetting = await _deviceRepository.FirstOrDefaultAsync(d => d.Type == DeviceType.DiskSpaceSetting);
            if (diskSpaceSetting != null)
            {
                // The setting's Identity must parse as a byte (0 to 255), or byte.Parse throws and
                // the whole call fails.
                output.DiskSpace = byte.Parse(diskSpaceSetting.Identity) ;
            }
            return output;
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_License_Update)]
        public async Task<bool> ApplyLicenseInfo(ApplyLicenseDto applyLicenseDto)
        {
            // The handler is attached to the current unit of work, so the distribution and API
            // services are told about the license when that unit completes, after the rows below
            // are written, not straight away.
            _unitOfWorkManager.Current.Completed += async (object sender, EventArgs args) =>
            {
                await ServiceDistributionClient.UpdateLordaVoLicense();
                await _apiServiceManager.UpdateLicense();
            };
            bool bIsSucceeded = false;
            // A null or empty signature decodes to null, and the method then returns false without
            // writing anything.
            LicenceInfoDto licenseInfo = DecodeLicenseInfo(applyLicenseDto.LicenseSignature);
            if (licenseInfo != null)
            {
                // Unlike GetLicenseInfo, a mismatch here is rejected with an error showing both
                // the actual and the licensed installation id.
                bool installationMatched = CryptoPrivate.IsInstallationIdMatched(licenseInfo.InstallationId);
                if (!installationMatched)
                {
                    string actualInstallationId = CryptoPrivate.GetMachineFingerprint();
                    throw new UserFriendlyException(10, L("LicenseInstallationIdMismatched", actualInstallationId, licenseInfo.InstallationId));
                }
                int licVerNumber = UidHelper.ParseLicenseVersion(licenseInfo.LicVer);
                int wmsVerNumber = GetLordaVoVersionNumber();
                // Example: license version number 3 against product version number 4 is rejected;
                // 4 against 4 is accepted.
                if (licVerNumber < wmsVerNumber)
                    throw new UserFriendlyException(10, L("InvalidLicenseVersion"), L("LordaVoContactInfo"));
                var licenseDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.License);
                // Only one License row is expected: an existing one gets the new signature,
                // otherwise one is inserted for the current tenant.
                if (licenseDevice != null)
                {
                    licenseDevice.Identity = applyLicenseDto.LicenseSignature;
                }
                else
                {
                    await _deviceRepository.InsertAndGetIdAsync(new Device
                    {
                        Type = DeviceType.License,
                        Name = licenseInfo.CustomerName,
                        TenantId = AbpSession.TenantId,
                        Identity = applyLicenseDto.LicenseSignature
                    });
                }
                // A host session with no tenant is treated as tenant 0 when building the device
                // uid for the event.
                int tenantId = AbpSession.TenantId.HasValue ? AbpSession.TenantId.Value : 0;
                string deviceUid = UidHelper.BuildDeviceUid(DeviceType.LordaVo, 0, tenantId);

                string customerName = licenseInfo.CustomerName;
                DateTime expiryDate = licenseInfo.LicenseExpiry;
                DateTime? suspExpiry = licenseInfo.SuspExpiry;
                List<string> linsenseModulesInfo = new List<string>();
                foreach (var module in licenseInfo.Modules)
                {
                    // Modules whose Value is not an integer, and the AdvancedFinance module, are
                    // left out of the summary.
                    if (int.TryParse(module.Value, out int iCount) &&
                        module.ModuleType != ModuleType.AdvancedFinance)
                    {
                        string moduleName = L(module.ModuleType.DeclaredName());
                        // These two modules are shown as a yes or no flag, set when the count is
                        // above 0; other modules show their count, for example "Name: 5".
                        if (module.ModuleType == ModuleType.VideoAuditTrail)
                        {
                            string flag = iCount > 0 ? L("Yes") : L("No");
                            linsenseModulesInfo.Add(moduleName + ": " + flag);
                        }
                        else if (module.ModuleType == ModuleType.AIVisionAIProduct)
                        {
                            string flag = iCount > 0 ? L("Yes") : L("No");
                            linsenseModulesInfo.Add(moduleName + ": " + flag);
                        }
                        else
                        {
                            linsenseModulesInfo.Add($"{moduleName}: {iCount}");
                        }
                    }
                }

                // Both dates are formatted as day/month/year; a missing SUSP expiry is shown as
                // "Not specified".
                string slmExpDate = suspExpiry == null ? "Not specified" : suspExpiry.Value.ToString("dd/MM/yyyy");
                string expDateStr = expiryDate.ToString("dd/MM/yyyy");

                string editionText = L($"{licenseInfo.Edition}");

                List<string> mainLsItems = new List<string>()
                {
                    L("AppEditionLabel") + ": " + editionText,
                    L("AppLicenceVersionLabel") + ": " + licenseInfo.LicVer,
                    L("InstallationId") + ": " + licenseInfo.InstallationId,
                    L("LicenseName") + ": " + customerName,
                    L("ExpiryDate") + ": " + expDateStr,
                    L("SUSPExpiryDate") + ": " + slmExpDate,
                };
                // Makes one comma-separated line: the six main items first, then the module
                // entries.
                string modulesInfo = string.Join(", ", mainLsItems) + ", " + string.Join(", ", linsenseModulesInfo);
                await RaiseActionEventAsync(ControlCommand.ACTION_UPDATE_LORDAVO, deviceUid, modulesInfo);
                // The parsed license version number is kept per tenant in the Address field of a
                // VmsLicenseVersion row, updated in place if it exists, inserted otherwise.
                var vsLicVersion = await _deviceRepository.FirstOrDefaultAsync(x => x.TenantId == AbpSession.TenantId && x.Type == DeviceType.VmsLicenseVersion);
                if (vsLicVersion == null)
                    await _deviceRepository.InsertAsync(new Device { Type = DeviceType.VmsLicenseVersion, TenantId = AbpSession.TenantId, Address = licVerNumber });
                else
                {
                    _deviceRepository.Update(vsLicVersion.Id, x => x.Address = licVerNumber);
                }
                bIsSucceeded = true;
            }
            return bIsSucceeded;
        }


        /// <summary>
        /// Counts users marked to use a reserved seat.
        /// </summary>
        private async Task<int> GetReservedSeats()
        {
            return await UserManager.Users.Where(x => x.UseReservedSeat).CountAsync();
        }

        /// <summary>
        /// Floating seats are licensed operator seats minus reserved seats, never below zero.
        /// Example: 10 licensed and 3 reserved give 7; 2 licensed and 5 reserved give 0.
        /// </summary>
        public async Task<int> GetAllowedFloatingLicense()
        {
            int reservedCount = await GetReservedSeats();
            int licensedCount = await GetOperatorLicensedCount();
            if (licensedCount > reservedCount)
                return licensedCount - reservedCount;
            return 0;
        }

        /// <summary>
        /// Returns the count query's task directly without awaiting it. Device types not handled
        /// below give a completed task of 0.
        /// </summary>
        public Task<int> GetTotalCount(DeviceType deviceType)
        {
            var iResult = Task.FromResult(0);
            switch (deviceType)
            {
                case DeviceType.ActiveUser:
                    {
                        return GetReservedSeats();
                    }
                // SerialCOM devices of models WMP750 or WMP860 count here; every other SerialCOM
                // model counts as a workstation below, so the two counts split the SerialCOM
                // devices between them.
                case DeviceType.WorkersRequiringAccess:
                    {
                        return _deviceRepository.GetAll()
                            .Where(dev => dev.Type == DeviceType.SerialCOM && (dev.Model == (short)HardwareModel.WMP750 || dev.Model == (short)HardwareModel.WMP860))
                            .Select(dev => dev.Id)
                            .CountAsync();
                    }
                case DeviceType.WorkStations:
                    {
                        return _deviceRepository.GetAll()
                            .Where(dev => dev.Type == DeviceType.SerialCOM && dev.Model != (short)HardwareModel.WMP750 && dev.Model != (short)HardwareModel.WMP860)
                            .Select(dev => dev.Id)
                            .CountAsync();
                    }
                // These three types count all rows of the requested type, whether enabled or not.
                case DeviceType.Nc1:
                case DeviceType.Nc3:
                case DeviceType.Nc4000:
                    {
                        return _deviceRepository.GetAll()
                            .Where(dev => dev.Type == deviceType)
                            .Select(dev => dev.Id)
                            .CountAsync();
                    }
                // NC130 counts only enabled devices.
                case DeviceType.NC130:
                    {
                        return _deviceRepository.GetAll()
                            .Where(dev => dev.Type == deviceType && dev.Enabled == true)
                            .Select(dev => dev.Id)
                            .CountAsync();
                    }
            }
            return iResult;
        }

        /// <summary>
        /// Returns null only for a null or empty signature. A signature the crypto helper cannot
        /// decode, or JSON that fails to deserialize, throws the same InvalidLicenseData error.
        /// </summary>
        private LicenceInfoDto DecodeLicenseInfo(string licenseSignature)
        {
            if (!string.IsNullOrEmpty(licenseSignature))
            {
                try
                {
                    string licencePlainData = CryptoPrivate.DecodeWmsPlusLicense(licenseSignature);
                    if (licencePlainData != null)
                    {
                        return JsonSerializer.Deserialize<LicenceInfoDto>(licencePlainData);
                    }
                    else
                        throw new UserFriendlyException(10, L("InvalidLicenseData"));
                }
                catch (JsonException)
                {
                    throw new UserFriendlyException(10, L("InvalidLicenseData"));
                }
            }
            return null;

        }

        /// <summary>
        /// Runs the full GetLicenseInfo, including its service checks, just to read the modules.
        /// With no Operator module it returns 1. A non-integer module value makes int.Parse throw.
        /// </summary>
        public async Task<int> GetOperatorLicensedCount()
        {
            var lsLicenseModules = (await GetLicenseInfo()).Modules;
            var operatorModule = lsLicenseModules?.FirstOrDefault(x => x.ModuleType == ModuleType.Operator);
            if (operatorModule != null)
            {
                return int.Parse(operatorModule.Value);
            }
            return 1;
        }
    }
}
