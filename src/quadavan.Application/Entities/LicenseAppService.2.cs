/*
 * Application service that reads, validates and stores the installation's signed license, and
 * derives seat and device counts from it. The license is held as the Identity of a single
 * LicenseInfo device row. DecodeLicenseInfo turns that signature into a LicenceInfoDto for both
 * GetLicenseInfo and ApplyLicenseInfo. Each of them accepts the license only when its installation
 * id matches the machine fingerprint or, failing that, the installation id, and when its version
 * is not below the running program's version. GetOperatorLicensedCount and
 * GetAllowedFloatingLicense build on GetLicenseInfo, so every count call re-decodes the stored
 * license.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Core.Shared;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public class LicenseAppService : LordavoAppServiceBase, ILicenseAppService
    {
        private readonly IRepository<Core.Device> _deviceRepository;
        private readonly IRepository<Core.Operator> _operatorRepository;
        /// <summary>
        /// Told to reload the license after ApplyLicenseInfo's unit of work completes.
        /// </summary>
        private readonly Service.IApiServiceManager _apiServiceManager;
        /// <summary>
        /// Gives ApplyLicenseInfo access to the current unit of work, so it can attach its
        /// post-commit notifications.
        /// </summary>
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public LicenseAppService(
            IRepository<Core.Device> deviceRepository,
            IServiceResourceManager serviceResourceManager,
            IRepository<Core.Operator> operatorRepository,
            Service.IApiServiceManager apiServiceManager,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _deviceRepository = deviceRepository;
            _operatorRepository = operatorRepository;
            _apiServiceManager = apiServiceManager;
            _serviceResourceManager = serviceResourceManager;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Returns 0 when no system info is available, so version checks against a license then
        /// always pass.
        /// </summary>
        private int GetLordaVoVersionNumber()
        {
            int lordaVoVersionNumber = 0;
            SystemInfoDto systemInfoDto = _serviceResourceManager.GetQuadavanSystemInfo();
            if (systemInfoDto != null)
            {
                lordaVoVersionNumber = UidHelper.ParseLicenseVersion(systemInfoDto.QuadavanVersion);
            }
            return lordaVoVersionNumber;
        }

        /// <summary>
        /// Starts from an invalid result with a fixed past expiry, so a missing, undecodable or
        /// foreign license is reported as invalid. A stored license replaces that default only when
        /// its installation id matches. Service status and disk-space fields are filled in either
        /// way.
        /// </summary>
        public async Task<LicenceInfoDto> GetLicenseInfo()
        {
            LicenceInfoDto output = new LicenceInfoDto();
            string fingerPrint = string.Empty;
            string installationId = CryptoPrivate.GetMachineFingerprint();
            fingerPrint = installationId;
            output.InstallationId = installationId;
            output.LicenseExpiry = new DateTime(2020, 1, 1);
            output.LastModified = new DateTime(2020, 1, 1);
            output.LicenseInvalid = true;

            Core.Device deviceToken = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.LicenseInfo);
            if (deviceToken != null
                && !string.IsNullOrWhiteSpace(deviceToken.Identity))
            {
                // Throws a user-friendly exception if the stored signature cannot be decoded or
                // parsed.
                LicenceInfoDto license = DecodeLicenseInfo(deviceToken.Identity);

                // The fingerprint is tried first and the installation id only as a fallback; the
                // same order is used in ApplyLicenseInfo.
                if (license.InstallationId != installationId)
                {
                    installationId = CryptoPrivate.GetInstallationId();
                }
                if (license.InstallationId == installationId)
                {
                    output = license;
                    // Reports the machine fingerprint even when the match was made through the
                    // installation id.
                    output.InstallationId = fingerPrint;
                    foreach (LicenseModule module in output.Modules)
                    {
                        module.Name = L(module.ModuleType.ToString());
                    }
                    // Expiry is compared against local time.
                    output.LicenseExpired = output.LicenseExpiry < DateTime.Now;
                    // Validity starts as "not expired"; the version check below can only turn it
                    // invalid.
                    output.LicenseInvalid = output.LicenseExpired;

                    if (output.LicVer.IsNullOrEmpty())
                    {
                        // Licenses without a version are treated as version 2.0.
                        output.LicVer = "2.0";
                    }

                    int licVerNumber = UidHelper.ParseLicenseVersion(output.LicVer);

                    if (!output.LicenseInvalid)
                    {
                        int lordaVoVersionNumber = GetLordaVoVersionNumber();
                        // A program newer than the license invalidates it. For example, a parsed
                        // program version of 3 against a license version of 2 makes the license
                        // invalid, while equal numbers keep it valid.
                        output.LicenseInvalid = lordaVoVersionNumber > licVerNumber;
                    }

                    // LicVer is returned as the parsed integer rather than the original text.
                    output.LicVer = $"{licVerNumber}";
                }
            }

            output.IsCommServiceRunning = !(await NotificationServiceClient.IsLordaVoCommServiceOfflineAsync(1));
            output.IsEventServiceRunning = !(await NotificationServiceClient.IsLordaVoEventServiceOfflineAsync(1));

            Core.Device diskToken = await _deviceRepository.FirstOrDefaultAsync(d => d.Type == DeviceType.SystemDiskSpaceWarning);
            if (diskToken != null)
            {
                // The warning row stores a numeric string; Byte.Parse throws for text that is not
                // a number from 0 to 255.
                output.DiskSpace = Byte.Parse(diskToken.Identity);
            }

            return output;
        }

        /// <summary>
        /// Validates a new signed license, stores it, records a HostLicenseUpdated event and saves
        /// the license version on a HostVersion row. Returns false only when the signature is null
        /// or empty.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_License_Update)]
        public async Task<bool> ApplyLicenseInfo(ApplyLicenseDto applyLicenseDto)
        {
            // Subscribed before any work so that both services reload the license after the
            // commit. ABP raises Completed only for a successful unit of work, so a thrown
            // exception below suppresses the notifications.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await ServiceDistributionClient.UpdateLordaVoLicense();
                await _apiServiceManager.UpdateLicense();
            };

            bool result = false;
            var licenseInfo = DecodeLicenseInfo(applyLicenseDto.LicenseSignature);

            if (licenseInfo != null)
            {
                //check this license is valid for the system
                string installationId = CryptoPrivate.GetMachineFingerprint();
                // Both identifiers must be tried before rejecting. The error message shows the
                // installation id, not the fingerprint.
                if (installationId != licenseInfo.InstallationId)
                {
                    installationId = CryptoPrivate.GetInstallationId();
                    if (installationId != licenseInfo.InstallationId)
                    {
                        throw new UserFriendlyException((int)ServicesErrorCode.Unknown,
                                                        L("LicenseInstallationIdMismatched",
                                                         installationId,
                                                         licenseInfo.InstallationId
                                                         ));
                    }
                }

                int licVerNumber = UidHelper.ParseLicenseVersion(licenseInfo.LicVer);
                int lordaVoVersionNumber = GetLordaVoVersionNumber();
                // Rejects a license older than the program. Equal versions are accepted, matching
                // the rule in GetLicenseInfo.
                if (licVerNumber < lordaVoVersionNumber)
                {
                    throw new UserFriendlyException((int)ServicesErrorCode.Unknown,
                                                    L("InvalidLicenseVersion"),
                                                    L("LordaVoContactInfo"));
                }

                //act license is valid
                Core.Device existingLicenseInfo = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.LicenseInfo);

                // Keeps a single LicenseInfo row: an existing row has its signature overwritten,
                // and a new row is inserted only when none exists.
                if (existingLicenseInfo != null)
                {
                    existingLicenseInfo.Identity = applyLicenseDto.LicenseSignature;
                }
                else
                {
                    await _deviceRepository.InsertAndGetIdAsync(new Core.Device
                    {
                        Type = DeviceType.LicenseInfo,
                        Name = licenseInfo.CustomerName,
                        TenantId = AbpSession.TenantId,
                        Identity = applyLicenseDto.LicenseSignature
                    });
                }

                // A session without a tenant is treated as tenant 0 when building the event's
                // device uid.
                int tenantId = AbpSession.TenantId.HasValue ? AbpSession.TenantId.Value : 0;
                var repeatCategory = UidHelper.BuildDeviceUid(DeviceType.NETRepeater, 0, tenantId);
                var licenseName = licenseInfo.CustomerName;
                var expirationDate = licenseInfo.LicenseExpiry;
                var suspExpirationDate = licenseInfo.SuspExpiry;

                List<string> modules = new List<string>();
                foreach (var licenseModule in licenseInfo.Modules)
                {
                    int moduleCount;
                    // Modules whose value is not an integer are left out of the event text, and
                    // ScittGcf is always left out.
                    if (Int32.TryParse(licenseModule.Value, out moduleCount)
                        && licenseModule.ModuleType != ModuleType.ScittGcf)
                    {
                        string moduleType = L($"{licenseModule.ModuleType}");

                        if (licenseModule.ModuleType == ModuleType.LicensedIntegration)
                        {
                            // The integration module is shown as a localized yes/no. Any positive
                            // count counts as yes.
                            bool hasIntegration = moduleCount > 0;
                            string integrationValue = hasIntegration ? L("Yes") : L("No");
                            modules.Add(moduleType + ": " + integrationValue);
                        }
                        else
                        {
                            modules.Add($"{moduleType}: {moduleCount}");
                        }
                    }
                }

                // Dates use a fixed day/month/year format, independent of culture settings.
                var suspExpirationDateString = suspExpirationDate.HasValue ? suspExpirationDate.Value.ToString("dd/MM/yyyy") : "Not specified";
                var expirationDateString = expirationDate.ToString("dd/MM/yyyy");
                var edition = L($"{licenseInfo.Edition}");

                List<string> details = new List<string>
                {
                    L("AppEditionLabel") + ": " + edition,
                    L("AppLicenceVersionLabel") + ": " + licenseInfo.LicVer,
                    L("InstallationId") + ": " + licenseInfo.InstallationId,
                    L("LicenseName") + ": " + licenseName,
                    L("ExpiryDate") + ": " + expirationDateString,
                    L("SUSPExpiryDate") + ": " + suspExpirationDateString
                };

                // Produces one comma-separated line: the six labelled details followed by the
                // module entries. When no modules qualify, the line ends with a trailing ", ".
                var data = string.Join(", ", details) + ", " + string.Join(", ", modules);

                await RaiseActionEventAsync(ControlCommand.HostLicenseUpdated, repeatCategory, data);

                // Unlike the LicenseInfo lookup, this lookup matches the session tenant
                // explicitly.
                var existingHostVersion = await _deviceRepository.FirstOrDefaultAsync(x => x.TenantId == this.AbpSession.TenantId && x.Type == DeviceType.HostVersion);
                if (existingHostVersion == null)
                {
                    await _deviceRepository.InsertAsync(new Core.Device
                    {
                        Type = DeviceType.HostVersion,
                        TenantId = AbpSession.TenantId,
                        Address = licVerNumber //we are using this device to store the host licenseVersion
                    });
                }
                else
                {
                    // Only Address is changed on the existing row; its other fields keep their
                    // values.
                    _deviceRepository.Update(existingHostVersion.Id, (x) =>
                    {
                        x.Address = licVerNumber; //we are using this device to store the host licenseVersion
                    });
                }

                result = true;
            }

            return result;
        }

        private async Task<int> GetReservedSeats()
        {
            // Counts users flagged to hold a reserved seat.
            var totalReservedSeats = await UserManager.Users.CountAsync(x => x.UseReservedSeat == true);
            return totalReservedSeats;
        }

        /// <summary>
        /// Floating seats are the licensed operator count minus reserved seats, floored at zero.
        /// For example, 10 licensed and 3 reserved give 7, while 2 licensed and 5 reserved give 0.
        /// </summary>
        public async Task<int> GetAllowedFloatingLicense()
        {
            var reservedCount = await GetReservedSeats();
            var totalOperators = await GetOperatorLicensedCount();

            if (totalOperators > reservedCount)
            {
                return totalOperators - reservedCount;
            }

            return 0;
        }

        /// <summary>
        /// Each query is started but not awaited; the caller receives the task. Device types not
        /// listed here always count as 0.
        /// </summary>
        public Task<int> GetTotalCount(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Operator:
                    // The Operator case reports reserved seats, not the licensed operator count.
                    return GetReservedSeats();
                case DeviceType.ActiveReader:
                    // Readers are ActiveReader rows whose model is UHF_18 or UHF_20.
                    return _deviceRepository.GetAll()
                                            .Where(dev => (dev.Type == DeviceType.ActiveReader) &&
                                                          (
                                                           (int)dev.Model == (int)ReaderModel.UHF_18 ||
                                                           (int)dev.Model == (int)ReaderModel.UHF_20
                                                          )).Select(dev => dev.Id).CountAsync();
                case DeviceType.ActiveBeacon:
                    // Beacons are also stored as ActiveReader rows and are told apart only by
                    // having any other model, so the two counts split the same set of rows.
                    return _deviceRepository.GetAll()
                                           .Where(dev => (dev.Type == DeviceType.ActiveReader) &&
                                                         (
                                                          (int)dev.Model != (int)ReaderModel.UHF_18 &&
                                                          (int)dev.Model != (int)ReaderModel.UHF_20
                                                         )).Select(dev => dev.Id).CountAsync();
                case DeviceType.State:
                case DeviceType.Summary:
                case DeviceType.Event:
                    return _deviceRepository.GetAll().Where(dev => (int)dev.Type == (int)deviceType).Select(dev => dev.Id).CountAsync();
                default:
                    return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Returns null for a null or empty signature. It throws a UserFriendlyException when
        /// decoding yields null or the JSON is malformed. Exceptions of any other type pass through
        /// unchanged.
        /// </summary>
        private LicenceInfoDto DecodeLicenseInfo(string licenseSignature)
        {
            if (!String.IsNullOrEmpty(licenseSignature))
            {
                try
                {
                    string licenseJson = CryptoPrivate.DecodeWmsPlusLicense(licenseSignature);

                    if (licenseJson != null)
                    {
                        return JsonSerializer.Deserialize<LicenceInfoDto>(licenseJson);
                    }
                    else
                    {
                        throw new UserFriendlyException((int)ServicesErrorCode.Unknown, L("InvalidLicenseData"));
                    }
                }
                catch (JsonException)
                {
                    throw new UserFriendlyException((int)ServicesErrorCode.Unknown, L("InvalidLicenseData"));
                }
            };

            return null;
        }

        /// <summary>
        /// Runs the full GetLicenseInfo, including both service status checks, on each call.
        /// </summary>
        public async Task<int> GetOperatorLicensedCount()
        {
            var licenseInfo = await GetLicenseInfo();
            IList<LicenseModule> modules = licenseInfo.Modules;
            // Modules may be null, so the lookup is null-conditional. A missing Operator module
            // falls through to the single-operator default.
            LicenseModule operatorModule = modules?.FirstOrDefault(x => x.ModuleType == ModuleType.Operator);
            if (operatorModule != null)
            {
                // Throws if the module value is not an integer, unlike ApplyLicenseInfo, which
                // silently skips such values.
                return Int32.Parse(operatorModule.Value);
            }
            else
            {
                return 1;
            }
        }
    }
}
