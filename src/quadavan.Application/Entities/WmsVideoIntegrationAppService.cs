/*
 * Manages video-system devices and the cameras under them. Each device has a row in the device
 * repository plus a JSON configuration row in the device-config repository. Creating, editing and
 * deleting a video system writes audit logs and DB-action events, and each save is passed to the
 * video service as a connect, enable, disable or reconnect call. Camera sync takes the cameras the
 * video service discovers and matches them to stored ones by identity, then creates, renames or
 * removes devices. New cameras are licensed while slots under the license module limit remain.
 * Licensing is toggled separately, and the read methods join device rows with their parsed stream
 * profiles.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.Notifications;
using Abp.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization.Users;
using quadavan.Auditing;
using quadavan.Dto;
using quadavan.Notifications;
using quadavan.Entities.Dtos;
using quadavan.Entities.Common;
using quadavan.Entities.VideoIntegration;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services;
using quadavan.Services.Video.Models;

namespace quadavan.Entities
{
    public partial class WmsVideoIntegrationAppService : LordavoAppServiceBase, IWmsVideoIntegrationAppService
    {
        private readonly IRepository<Device> _deviceRepository;
        /// <summary>
        /// Each device's JSON ConfigData is read here with FirstOrDefault by DeviceId, so only the
        /// first matching row is ever used. It holds connection settings for video systems and
        /// stream profiles for cameras.
        /// </summary>
        private readonly IRepository<DeviceConfig> _deviceConfigRepository;
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IRepository<RegionMap> _regionMapRepository;
        private readonly IRepository<MapElement> _mapElementRepository;
        private readonly IVideoService _videoService;
        private readonly ILicenseAppService _licenseAppService;
        private readonly IListAppService _listAppService;
        private readonly ILordavoAppNotifier _appNotifier;

        public WmsVideoIntegrationAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<CustomMap> customMapRepository,
            IRepository<RegionMap> regionMapRepository,
            IRepository<MapElement> mapElementRepository,
            IVideoService videoService,
            IServicePermissionManager servicePermissionManager,
            ILicenseAppService licenseAppService,
            IListAppService listAppService,
            ILordavoAppNotifier appNotifier)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _deviceStatusRepository = deviceStatusRepository;
            _customMapRepository = customMapRepository;
            _regionMapRepository = regionMapRepository;
            _mapElementRepository = mapElementRepository;
            _videoService = videoService;
            _servicePermissionManager = servicePermissionManager;
            _licenseAppService = licenseAppService;
            _listAppService = listAppService;
            _appNotifier = appNotifier;
        }


        #region Video System

        [AbpAuthorize("Pages.Integrations")]
        public async Task<PagedResultDto<VideoSystemForViewDto>> GetAllVideoSystems(GetAllWmsCommonsInput input)
        {
            var userId = AbpSession.UserId!.Value;
            // A null region filter becomes an empty list, and an empty list switches off the
            // region condition below. In that case every video system passes regardless of
            // RegionId.
            var regionIds = await GetRegionIdsFilterAsync() ?? new List<int>();
            // A null status filter passes every row. A device with a null Status is compared as 0.
            var statusFilter = GetStatusFilter(input.Statuses);

            // The free-text filter matches a substring of Name, Identity or DeviceUid. Blank or
            // whitespace text applies no text filter.
            var query = _deviceRepository
                .GetAll()
                .Where(v => (int)v.Type == (int)DeviceType.VideoSystem && !v.IsDeleted)
                .Where(v => string.IsNullOrWhiteSpace(input.Filter)
                    || v.Name.Contains(input.Filter)
                    || (v.Identity != null && v.Identity.Contains(input.Filter))
                    || (v.DeviceUid != null && v.DeviceUid.Contains(input.Filter)))
                .Where(v => !regionIds.Any() || (v.RegionId != null && regionIds.Contains((int)v.RegionId)))
                .Where(v => input.SiteId == null || v.SiteId == input.SiteId)
                .Where(v => statusFilter == null || statusFilter.Contains(v.Status ?? 0))
                .Select(v => new
                {
                    v.Id,
                    v.Name,
                    v.DeviceUid,
                    v.RegionId,
                    v.SiteId,
                    v.Enabled,
                    v.EventCode,
                    v.Status,
                    v.StatusUid
                });

            // Sorting is a Dynamic LINQ string. When it is null the order is "Name asc", because +
            // binds before ??.
            var pagedAndFiltered = query
                .OrderBy(input.Sorting ?? "Name" + " asc")
                .PageBy(input);

            // The total counts the whole filtered query before paging, so the pager sees every
            // match, not just this page.
            var totalCount = await query.CountAsync();

            // Only the current page's ids are collected, so the matching config rows are loaded in
            // a single query for those devices.
            var deviceIds = await pagedAndFiltered
                .Select(v => v.Id)
                .ToListAsync();

            var configs = await _deviceConfigRepository
                .GetAll()
                .Where(c => deviceIds.Contains(c.DeviceId))
                .Select(c => new { c.DeviceId, c.ConfigData })
                .ToListAsync();

            // The page query runs again to load the rows. Each row's config is then matched in
            // memory against the list loaded above.
            var results = pagedAndFiltered
                .ToList()
                .Select(v =>
                {
                    // StatusEventCode is null when EventCode is null or 0. Any other value is
                    // shown as the name of the EventCode enum member.
                    var dto = new VideoSystemForViewDto
                    {
                        Id = v.Id,
                        Name = v.Name!,
                        DeviceUid = v.DeviceUid!,
                        RegionId = v.RegionId,
                        SiteId = v.SiteId,
                        Enabled = v.Enabled ?? false,
                        Selected = false,
                        StatusEventCode = v.EventCode == null || v.EventCode == 0 ? null : ((EventCode)v.EventCode.Value).ToString()
                    };

                    var sc = configs.FirstOrDefault(c => c.DeviceId == v.Id);
                    if (sc != null && !string.IsNullOrEmpty(sc.ConfigData))
                    {
                        // Property names are matched case-insensitively. Malformed JSON throws
                        // from here instead of being skipped, unlike the camera stream reads
                        // further down.
                        var config = JsonSerializer.Deserialize<VideoIntegrationConfig>(
                            sc.ConfigData,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (config != null)
                        {
                            dto.ProviderType = config.ProviderType;
                            dto.ServerUrl = config.ServerUrl;
                        }
                    }

                    return dto;
                })
                .ToList();

            return new PagedResultDto<VideoSystemForViewDto>(totalCount, results);
        }

        [AbpAuthorize("Pages.Integrations")]
        public async Task<CreateOrEditVideoSystemDto> GetVideoSystemForEdit(EntityDto input)
        {
            // Only a device of type code 241 with this id is accepted. Any other id, or a device
            // of another type, reports RecordNotExists.
            var device = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == input.Id && (int)d.Type == 241);
            if (device == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }

            // The region permission check runs before any configuration is read, so a user outside
            // the device's region gets nothing back.
            await CheckAllowedRegionPermission(device.RegionId);

            var dto = new CreateOrEditVideoSystemDto
            {
                Id = device.Id,
                Name = device.Name!,
                RegionId = device.RegionId,
                SiteId = device.SiteId,
                Enabled = device.Enabled ?? false
            };

            // This goes through the public getter, which blanks Password. The edit DTO therefore
            // gets ProviderType, ServerUrl and Username but never the stored password.
            var status = await GetVideoIntegrationConfig(device.Id);
            if (status != null)
            {
                dto.ProviderType = status.ProviderType;
                dto.ServerUrl = status.ServerUrl;
                dto.Username = status.Username;
            }

            return dto;
        }

        [AbpAuthorize("Pages.Integrations.Create", "Pages.Integrations.Edit")]
        public async Task<int> CreateOrEditVideoSystem(CreateOrEditVideoSystemDto input)
        {
            // An Id greater than 0 means edit. A null, zero or negative Id creates a new video
            // system.
            if (input.Id is > 0)
            {
                return await UpdateVideoSystem(input);
            }
            return await CreateVideoSystem(input);
        }

        private async Task<int> CreateVideoSystem(CreateOrEditVideoSystemDto input)
        {
            var device = new Device
            {
                Name = input.Name,
                Type = DeviceType.VideoSystem,
                TenantId = AbpSession.TenantId,
                RegionId = input.RegionId,
                SiteId = input.SiteId,
                Enabled = input.Enabled
            };

            // The row is inserted first because DeviceUid is built from the generated id. That is
            // why a second update stores the uid.
            var id = await _deviceRepository.InsertAndGetIdAsync(device);

            device.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.VideoSystem, 0, id);
            await _deviceRepository.UpdateAsync(device);

            // The returned config carries the effective password, and the connect call below
            // receives it.
            var status = await SaveVideoIntegrationConfig(id, device.TenantId, input);

            await RaiseDbActionEventAsync(DeviceType.VideoSystem, DbActionType.Added, id, input.Name);

            if (input.Enabled)
            {
                // The connect task is not awaited, so the new id is returned without waiting for
                // the connection result.
                _videoService.ConnectNewVideoIntegrationAsync(id, device.DeviceUid, status);
            }
            else
            {
                // A system created disabled is not connected. Instead it raises a DeviceDisabled
                // event with its uid, names and location.
                EventServiceClient.RaiseEventAsync(new EventCosInfo
                {
                    DeviceUid = device.DeviceUid,
                    TenantId = device.TenantId,
                    RegionId = device.RegionId,
                    SiteId = device.SiteId,
                    EventCode = EventCode.DeviceDisabled,
                    DeviceName = device.Name,
                    OccurredTime = DateTime.UtcNow
                }, 90);
            }

            // Auto-sync cameras after connection is established
            var creatingOperatorId = (int)AbpSession.UserId!.Value;
            // The camera sync runs in the background, not awaited. It waits 3000 ms, opens its own
            // unit of work and syncs under the operator id captured above. Any exception is logged
            // and not rethrown, so the create request never fails because of the sync.
            Task.Run(async () =>
            {
                await Task.Delay(3000);
                try
                {
                    using var uow = UnitOfWorkManager.Begin();
                    await SyncCamerasInternalAsync(id, device.TenantId, creatingOperatorId);
                    await uow.CompleteAsync();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Auto-sync cameras failed for VideoSystem {id}", ex);
                }
            });

            return id;
        }

        private async Task<int> UpdateVideoSystem(CreateOrEditVideoSystemDto input)
        {
            // The same type-241 lookup as the edit getter. A missing record throws before anything
            // changes.
            var device = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == input.Id && (int)d.Type == 241);
            if (device == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }

            await CheckAllowedRegionPermission(device.RegionId);

            // Old values are taken before the device is changed further down. Both the audit
            // change logs and the connection decision compare against them.
            var wasEnabled = device.Enabled ?? false;
            var wasName = device.Name;
            var wasRegionId = device.RegionId;
            // The private reader is used so the stored password is kept for the comparisons below.
            // With no stored config, oldStatus is null and every non-null config input counts as
            // changed.
            var oldStatus = await ReadVideoIntegrationConfig(input.Id!.Value);

            // Build rich audit logs
            var changeLogs = new List<ChangeLog>();
            // One ChangeLog entry is added per field that differs. For example, renaming "A" to
            // "B" adds Field "Name", Old "A", New "B".
            if (input.Name != wasName)
            {
                changeLogs.Add(new ChangeLog { Field = "Name", Old = wasName, New = input.Name });
            }
            if (input.Enabled != wasEnabled)
            {
                changeLogs.Add(new ChangeLog { Field = "Enabled", Old = wasEnabled.ToString(), New = input.Enabled.ToString() });
            }
            if (input.ProviderType != oldStatus?.ProviderType)
            {
                changeLogs.Add(new ChangeLog { Field = "ProviderType", Old = oldStatus?.ProviderType, New = input.ProviderType });
            }
            if (input.ServerUrl != oldStatus?.ServerUrl)
            {
                changeLogs.Add(new ChangeLog { Field = "ServerUrl", Old = oldStatus?.ServerUrl, New = input.ServerUrl });
            }
            if (input.Username != oldStatus?.Username)
            {
                changeLogs.Add(new ChangeLog { Field = "Username", Old = oldStatus?.Username, New = input.Username });
            }
            var auditInfo = new UmsAuditInfo
            {
                OperatorId = (int)AbpSession.UserId!.Value,
                EventUid = UidHelper.BuildDeviceUid(DeviceType.VideoSystem, 0, input.Id.Value),
                DeviceName = input.Name,
                DeviceType = DeviceType.VideoSystem,
                DbActionType = DbActionType.Modified,
                ChangeLogs = changeLogs
            };

            // An empty password means "keep the stored one", so it is neither logged nor compared.
            // A new, different password is recorded through the secret-field helper.
            if (!string.IsNullOrEmpty(input.Password))
            {
                if (input.Password != oldStatus?.Password)
                {
                    AuditHelper.AddSecretFieldChangeLog(input.Password, oldStatus?.Password, "Password", auditInfo);
                }
            }
            AuditHelper.AddRegionChangeLog(input.RegionId, wasRegionId, auditInfo);

            device.Name = input.Name;
            device.RegionId = input.RegionId;
            device.SiteId = input.SiteId;
            device.Enabled = input.Enabled;
            // The device row is saved first, then the config upsert, then the audit log, so the
            // log goes out after both writes.
            await _deviceRepository.UpdateAsync(device);

            var savedStatus = await SaveVideoIntegrationConfig(input.Id.Value, device.TenantId, input);

            await AuditHelper.SendAuditLog(auditInfo);

            // Determine what changed for connection management
            var needsConnectionUpdate =
                input.ProviderType != oldStatus?.ProviderType ||
                input.ServerUrl != oldStatus?.ServerUrl ||
                input.Username != oldStatus?.Username ||
                (!string.IsNullOrEmpty(input.Password) && input.Password != oldStatus?.Password);

            // The branches are checked in order. For example, going from disabled to enabled calls
            // Enable with the saved config. Going from enabled to disabled calls Disable. Staying
            // enabled with a changed provider, URL, username or non-empty new password calls
            // Reconnect. Staying disabled calls nothing.
            if (input.Enabled && !wasEnabled)
            {
                _videoService.EnableVideoIntegrationAsync(input.Id.Value, savedStatus);
            }
            else if (!input.Enabled && wasEnabled)
            {
                _videoService.DisableVideoIntegrationAsync(input.Id.Value);
            }
            else if (input.Enabled && needsConnectionUpdate)
            {
                // urlChanged tells the reconnect whether the server address differs. It is true,
                // for example, when only ServerUrl was edited and false when only Username was.
                var urlChanged = input.ServerUrl != oldStatus?.ServerUrl;
                _videoService.ReconnectVideoIntegrationAsync(input.Id.Value, savedStatus, urlChanged);
            }

            return input.Id.Value;
        }

        [AbpAuthorize("Pages.Integrations.Delete")]
        public async Task DeleteVideoSystem(EntityDto input)
        {
            // A missing or non-241 id returns without error, unlike edit, which throws.
            // DeleteSelectedItems relies on this to skip ids that are not video systems.
            var device = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == input.Id && (int)d.Type == 241);
            if (device == null) return;
            await CheckAllowedRegionPermission(device.RegionId);

            // The operator and tenant are captured once and passed to every DB-action event below.
            var operatorId = (int)AbpSession.UserId!.Value;
            var tenantId = AbpSession.TenantId;

            // Get all cameras belonging to this video system
            var cameras = await _deviceRepository
                .GetAll()
                .Where(d => d.ParentId == input.Id && (int)d.Type == 242 && !d.IsDeleted)
                .Select(d => new { d.Id, d.Name, d.DeviceUid })
                .ToListAsync();

            // The camera Deleted events are raised before any rows are removed, while the names
            // and ids are still loaded.
            foreach (var cam in cameras)
            {
                await RaiseDbActionEventAsync(DeviceType.VideoCamera, DbActionType.Deleted, cam.Id, cam.Name, (long)operatorId, tenantId);
            }

            var cameraIds = cameras.Select(c => c.Id).ToList();
            // Cameras without a DeviceUid are left out, so the status and map-element deletes
            // below match only real uids.
            var cameraUids = cameras.Select(c => c.DeviceUid).Where(u => u != null).ToList();

            // Delete all cameras
            await _deviceRepository.DeleteAsync(d => d.ParentId == input.Id && (int)d.Type == 242);

            // Delete device configs for all cameras
            await _deviceConfigRepository.DeleteAsync(c => cameraIds.Contains(c.DeviceId));

            // Delete device statuses for all cameras
            await _deviceStatusRepository.DeleteAsync(s => cameraUids.Contains(s.StatusUid));

            // Clear camera slot references on other devices
            var referencingDevices = await _deviceRepository
                .GetAll()
                .Where(d =>
                    (d.Camera1 != null && cameraIds.Contains(d.Camera1.Value)) ||
                    (d.Camera2 != null && cameraIds.Contains(d.Camera2.Value)))
                .ToListAsync();

            // Only a slot that points at a deleted camera is cleared. A device is updated even
            // when just one of its two slots changed.
            foreach (var refDevice in referencingDevices)
            {
                if (refDevice.Camera1.HasValue && cameraIds.Contains(refDevice.Camera1.Value))
                    refDevice.Camera1 = null;
                if (refDevice.Camera2.HasValue && cameraIds.Contains(refDevice.Camera2.Value))
                    refDevice.Camera2 = null;
                await _deviceRepository.UpdateAsync(refDevice);
            }

            // Delete device config for the VideoSystem itself
            await _deviceConfigRepository.DeleteAsync(c => c.DeviceId == input.Id);

            // Delete device status for the VideoSystem itself
            await _deviceStatusRepository.DeleteAsync(s => s.StatusUid == device.DeviceUid);

            // Delete map elements for cameras and the VideoSystem
            await _mapElementRepository.DeleteAsync(e => cameraUids.Contains(e.DeviceUid) || e.DeviceUid == device.DeviceUid);

            // Delete the VideoSystem itself
            await _deviceRepository.DeleteAsync(input.Id);

            // Disconnect and delete video integration
            VideoServiceClient.DisconnectVideoIntegrationAsync(input.Id);

            // The system's own Deleted event comes last, after its cameras, configs, statuses and
            // map elements are gone and the disconnect has been requested.
            await RaiseDbActionEventAsync(DeviceType.VideoSystem, DbActionType.Deleted, input.Id, device.Name, (long)operatorId, tenantId);
        }

        #endregion

        #region Video Camera

        [AbpAuthorize("Pages.Integrations", "Pages.VideoControls.ViewLive", "Pages.VideoControls.ViewRecorded")]
        public async Task<PagedResultDto<VideoCameraForViewDto>> GetVideoCameras(GetVideoCamerasInput input)
        {
            var userId = AbpSession.UserId!.Value;
            // Here a null region filter means no region condition. A camera with a null RegionId
            // passes whether or not a region filter is set.
            var regionIds = await GetRegionIdsFilterAsync();

            // Text matches Name or Identity only. VideoSystemName comes from a subquery on the
            // parent device and is null when ParentId is null.
            var query = _deviceRepository
                .GetAll()
                .Where(cam => (int)cam.Type == 242 && !cam.IsDeleted &&
                    (string.IsNullOrWhiteSpace(input.Filter)
                        || cam.Name.Contains(input.Filter)
                        || (cam.Identity != null && cam.Identity.Contains(input.Filter))))
                .Where(cam => input.LicensedFilter == null || cam.Enabled == input.LicensedFilter)
                .Where(cam => input.VideoSystemId == null || cam.ParentId == input.VideoSystemId)
                .Where(cam => cam.RegionId == null || regionIds == null || regionIds.Contains((int)cam.RegionId))
                .Where(cam => input.SiteId == null || cam.SiteId == input.SiteId)
                .Select(cam => new
                {
                    cam.Id,
                    cam.Name,
                    cam.Identity,
                    cam.ParentId,
                    VideoSystemName = cam.ParentId != null ? _deviceRepository.GetAll().Where(d => d.Id == cam.ParentId).Select(d => d.Name).FirstOrDefault() : null,
                    cam.Enabled
                });

            // As with video systems, the default order is "Name asc" and the total is counted
            // before paging.
            var pagedAndFiltered = query
                .OrderBy(input.Sorting ?? "Name" + " asc")
                .PageBy(input);

            var totalCount = await query.CountAsync();

            var deviceIds = await pagedAndFiltered
                .Select(cam => cam.Id)
                .ToListAsync();

            var configs = await _deviceConfigRepository
                .GetAll()
                .Where(c => deviceIds.Contains(c.DeviceId))
                .Select(c => new { c.DeviceId, c.ConfigData })
                .ToListAsync();

            var results = pagedAndFiltered
                .ToList()
                .Select(cam =>
                {
                    // VideoSystemId is 0 for a camera with no parent, and IsLicensed mirrors the
                    // device's Enabled flag.
                    var dto = new VideoCameraForViewDto
                    {
                        Id = cam.Id,
                        Name = cam.Name!,
                        CameraIdentity = cam.Identity!,
                        VideoSystemId = cam.ParentId ?? 0,
                        VideoSystemName = cam.VideoSystemName,
                        IsLicensed = cam.Enabled ?? false,
                        Selected = false
                    };

                    var config = configs.FirstOrDefault(c => c.DeviceId == cam.Id);
                    if (config != null && !string.IsNullOrEmpty(config.ConfigData))
                    {
                        try
                        {
                            // Default options match property names case-sensitively. This fits the
                            // JSON written by SyncCamerasInternalAsync, which serializes the same
                            // VideoCameraConfig type.
                            var camConfig = JsonSerializer.Deserialize<VideoCameraConfig>(config.ConfigData);
                            if (camConfig?.Streams != null)
                            {
                                dto.Streams = camConfig.Streams.Select(s => new VideoCameraStreamProfileDto
                                {
                                    StreamId = s.StreamReferenceId,
                                    DisplayName = s.DisplayName,
                                    Resolution = s.Resolution,
                                    Fps = s.Fps,
                                    LiveDefault = s.LiveDefault,
                                    DefaultPlayback = s.DefaultPlayback,
                                    LiveMode = s.LiveMode
                                }).ToList();
                            }
                        }
                        catch
                        {
                            // Config data couldn't be deserialized — leave Streams as null
                        }
                    }

                    return dto;
                })
                .ToList();

            return new PagedResultDto<VideoCameraForViewDto>(totalCount, results);
        }

        [AbpAuthorize("Pages.Integrations")]
        public async Task<int> GetVideoCamerasCount(GetVideoCamerasInput input)
        {
            // Uses the same type, text, license, parent and region filters as GetVideoCameras but
            // no SiteId filter, so the count can cover every site.
            var regionIds = await GetRegionIdsFilterAsync();
            return await _deviceRepository
                .GetAll()
                .Where(cam => (int)cam.Type == 242 && !cam.IsDeleted &&
                    (string.IsNullOrWhiteSpace(input.Filter)
                        || cam.Name.Contains(input.Filter)
                        || (cam.Identity != null && cam.Identity.Contains(input.Filter))))
                .Where(cam => input.LicensedFilter == null || cam.Enabled == input.LicensedFilter)
                .Where(cam => input.VideoSystemId == null || cam.ParentId == input.VideoSystemId)
                .Where(cam => cam.RegionId == null || regionIds == null || regionIds.Contains((int)cam.RegionId))
                .CountAsync();
        }

        [AbpAuthorize("Pages.Integrations.Edit")]
        public async Task LicenseCameras(CameraListDto input)
        {
            // A missing camera module, or a module value that is not an integer, is rejected with
            // the same limit-exceeded error as an over-limit request.
            var licenseInfo = await _licenseAppService.GetLicenseInfo();
            var cameraModule = licenseInfo.Modules?.FirstOrDefault(m => m.ModuleType == ModuleType.Camera);
            if (cameraModule == null || !int.TryParse(cameraModule.Value, out var maxAllowed))
            {
                throw new UserFriendlyException(10, L("CameraLicenseLimitExceeded"));
            }

            // The current count goes through the caller's region filter. Every requested id is
            // added to it. For example, with a limit of 10, 8 licensed and 3 requested, 11 > 10
            // throws and nothing changes.
            var currentEnabled = await GetVideoCamerasCount(new GetVideoCamerasInput { LicensedFilter = true });
            if (currentEnabled + input.CameraIds.Count > maxAllowed)
            {
                throw new UserFriendlyException(10, L("CameraLicenseLimitExceeded"));
            }

            // Ids that are not undeleted cameras are skipped silently once the limit check has
            // passed.
            var cameras = await _deviceRepository
                .GetAll()
                .Where(d => input.CameraIds.Contains(d.Id) && (int)d.Type == 242 && !d.IsDeleted)
                .ToListAsync();

            // Each camera is updated and audited on its own, and the change log always records
            // Licensed going from False to True.
            foreach (var cam in cameras)
            {
                cam.Enabled = true;
                await _deviceRepository.UpdateAsync(cam);

                await AuditHelper.SendAuditLog(new UmsAuditInfo
                {
                    OperatorId = (int)AbpSession.UserId!.Value,
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.VideoCamera, cam.ParentId ?? 0, cam.Id),
                    DeviceName = cam.Name,
                    DeviceType = DeviceType.VideoCamera,
                    DbActionType = DbActionType.Modified,
                    ChangeLogs = new List<ChangeLog>
                    {
                        new ChangeLog { Field = "Licensed", Old = "False", New = "True" }
                    }
                });
            }
        }

        [AbpAuthorize("Pages.Integrations.Edit")]
        public async Task UnlicenseCameras(CameraListDto input)
        {
            // Unlicensing has no limit check. Every matching undeleted camera is set to Enabled
            // false and audited with a True to False change.
            var cameras = await _deviceRepository
                .GetAll()
                .Where(d => input.CameraIds.Contains(d.Id) && (int)d.Type == 242 && !d.IsDeleted)
                .ToListAsync();

            foreach (var cam in cameras)
            {
                cam.Enabled = false;
                await _deviceRepository.UpdateAsync(cam);

                await AuditHelper.SendAuditLog(new UmsAuditInfo
                {
                    OperatorId = (int)AbpSession.UserId!.Value,
                    EventUid = UidHelper.BuildDeviceUid(DeviceType.VideoCamera, cam.ParentId ?? 0, cam.Id),
                    DeviceName = cam.Name,
                    DeviceType = DeviceType.VideoCamera,
                    DbActionType = DbActionType.Modified,
                    ChangeLogs = new List<ChangeLog>
                    {
                        new ChangeLog { Field = "Licensed", Old = "True", New = "False" }
                    }
                });
            }
        }

        [AbpAuthorize("Pages.Integrations.Edit")]
        public async Task<bool> ApplySelectedList(ApplyListInput input)
        {
            // The ids come from the caller's saved selection. Unassign unlicenses them, and any
            // other operation type licenses them, under the same limit check. The result is always
            // true.
            var ids = await _listAppService.GetSelectedList();
            if (input.ListOperationType == ListOperationType.Unassign)
                await UnlicenseCameras(new CameraListDto { CameraIds = ids });
            else
                await LicenseCameras(new CameraListDto { CameraIds = ids });
            return true;
        }

        [AbpAuthorize("Pages.Integrations")]
        public async Task<CreateOrEditVideoCameraDto> GetVideoCameraForEdit(EntityDto input)
        {
            // Only a device of type code 242 is accepted. Stream profiles are filled in below, and
            // parse failures leave Streams null.
            var device = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == input.Id && (int)d.Type == 242);
            if (device == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }

            var dto = new CreateOrEditVideoCameraDto
            {
                Id = device.Id,
                Name = device.Name!,
                CameraIdentity = device.Identity!,
                VideoSystemId = device.ParentId ?? 0
            };

            var config = await _deviceConfigRepository.FirstOrDefaultAsync(c => c.DeviceId == input.Id);
            if (config != null && !string.IsNullOrEmpty(config.ConfigData))
            {
                try
                {
                    var camConfig = JsonSerializer.Deserialize<VideoCameraConfig>(config.ConfigData);
                    if (camConfig?.Streams != null)
                    {
                        dto.Streams = camConfig.Streams.Select(s => new VideoCameraStreamProfileDto
                        {
                            StreamId = s.StreamReferenceId,
                            DisplayName = s.DisplayName,
                            Resolution = s.Resolution,
                            Fps = s.Fps,
                            LiveDefault = s.LiveDefault,
                            DefaultPlayback = s.DefaultPlayback,
                            LiveMode = s.LiveMode
                        }).ToList();
                    }
                }
                catch
                {
                    // Config data couldn't be deserialized
                }
            }

            return dto;
        }

        [AbpAuthorize("Pages.Integrations.Edit")]
        public async Task<int> SyncCameras(EntityDto videoSystemInput)
        {
            // The lookup uses type code 241. An InvalidOperationException from the sync becomes a
            // localized user-facing error, and other exceptions pass through unchanged.
            var system = await _deviceRepository.FirstOrDefaultAsync(d => d.Id == videoSystemInput.Id && (int)d.Type == 241);
            if (system == null)
            {
                throw new UserFriendlyException(5, L("RecordNotExists"));
            }

            try
            {
                return await SyncCamerasInternalAsync(system.Id, system.TenantId, (int)AbpSession.UserId!.Value);
            }
            catch (InvalidOperationException)
            {
                throw new UserFriendlyException(L("SyncCamerasFailed"));
            }
        }

        private async Task<int> SyncCamerasInternalAsync(int videoSystemId, int? tenantId, int? operatorId)
        {
            // The system is loaded again so new cameras can take its RegionId and SiteId. If it
            // has been removed, for example before the delayed background sync runs, the method
            // returns 0.
            var system = await _deviceRepository.GetAll()
                .FirstOrDefaultAsync(d => d.Id == videoSystemId && (int)d.Type == 241);

            if (system == null)
            {
                return 0;
            }

            // An empty discovery result only refreshes the camera index and returns 0. No stored
            // camera is removed in that case.
            var discovered = await _videoService.DiscoverCamerasAsync(videoSystemId);
            if (discovered.Count == 0)
            {
                await _videoService.RefreshCameraIndexAsync(videoSystemId);
                return 0;
            }

            // Existing cameras are limited to this system and tenant, so cameras under other
            // systems are never matched or deleted.
            var existing = await _deviceRepository.GetAll()
                .Where(d => d.ParentId == videoSystemId && (int)d.Type == 242 && d.TenantId == tenantId)
                .ToListAsync();

            // Identity keys are compared case-insensitively. Cameras with an empty Identity are
            // never matched. When two cameras share an identity, the later one in the list wins.
            var existingByIdentity = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
            foreach (var cam in existing)
            {
                if (!string.IsNullOrEmpty(cam.Identity))
                    existingByIdentity[cam.Identity!] = cam;
            }

            var licenseInfo = await _licenseAppService.GetLicenseInfo();
            var cameraModule = licenseInfo.Modules?.FirstOrDefault(m => m.ModuleType == ModuleType.Camera);
            // Free slots are the module limit minus all enabled, undeleted cameras. For example, a
            // limit of 10 with 8 licensed gives 2, so the first two new cameras are enabled and a
            // third is created unlicensed. Without a parsable limit, or with a negative result, no
            // new camera is enabled.
            int? maxAllowed = cameraModule != null && int.TryParse(cameraModule.Value, out var m) ? m : null;
            var licensedCount = await _deviceRepository.GetAll()
                .CountAsync(d => (int)d.Type == 242 && !d.IsDeleted && d.Enabled == true);
            var slotsAvailable = maxAllowed.HasValue ? maxAllowed.Value - licensedCount : 0;

            // Every discovered Id is recorded here so the removal pass below can tell which stored
            // cameras disappeared.
            var discoveredIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var camInfo in discovered)
            {
                discoveredIdentities.Add(camInfo.Id);

                // The stream profile JSON is built for every discovered camera and saved whether
                // the camera is new or already existed, so stored streams follow each sync.
                var camConfigJson = JsonSerializer.Serialize(new VideoCameraConfig
                {
                    Streams = camInfo.Streams.Select(s => new VideoCameraStreamProfile
                    {
                        StreamReferenceId = s.StreamReferenceId,
                        DisplayName = s.DisplayName,
                        Resolution = s.Resolution,
                        Fps = s.Fps,
                        LiveDefault = s.LiveDefault,
                        DefaultPlayback = s.DefaultPlayback,
                        LiveMode = s.LiveMode
                    }).ToList()
                });

                // Only the name of an existing camera is compared and updated. Its license state,
                // region and site are left as they are.
                if (existingByIdentity.TryGetValue(camInfo.Id, out var existingCam))
                {
                    if (existingCam.Name != camInfo.Name)
                    {
                        var oldName = existingCam.Name;
                        existingCam.Name = camInfo.Name;
                        await _deviceRepository.UpdateAsync(existingCam);
                        if (operatorId.HasValue)
                        {
                            await AuditHelper.SendAuditLog(new UmsAuditInfo
                            {
                                OperatorId = operatorId.Value,
                                EventUid = existingCam.DeviceUid,
                                DeviceName = camInfo.Name,
                                DeviceType = DeviceType.VideoCamera,
                                DbActionType = DbActionType.Modified,
                                ChangeLogs = new List<ChangeLog>
                                {
                                    new ChangeLog { Field = "Name", Old = oldName, New = camInfo.Name }
                                }
                            });
                        }
                    }
                    await SaveCameraConfigAsync(existingCam.Id, tenantId, camConfigJson);
                }
                else
                {
                    // A slot is used up only when a new camera is enabled, so the counter falls
                    // once per licensed creation.
                    var enableOnCreate = slotsAvailable > 0;
                    if (enableOnCreate) slotsAvailable--;

                    var device = new Device
                    {
                        Name = camInfo.Name,
                        Type = DeviceType.VideoCamera,
                        Identity = camInfo.Id,
                        ParentId = videoSystemId,
                        TenantId = tenantId,
                        RegionId = system.RegionId,
                        SiteId = system.SiteId,
                        Enabled = enableOnCreate
                    };

                    // As with video systems, the row is inserted before its uid can be built. Here
                    // the uid uses the video system id as the parent part.
                    var newId = await _deviceRepository.InsertAndGetIdAsync(device);

                    device.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.VideoCamera, videoSystemId, newId);
                    await _deviceRepository.UpdateAsync(device);
                    await SaveCameraConfigAsync(newId, tenantId, camConfigJson);

                    // The CameraLocation region mapping is added only when the video system has a
                    // region.
                    if (device.RegionId.HasValue)
                    {
                        await _regionMapRepository.InsertAsync(new RegionMap
                        {
                            RegionId = device.RegionId!.Value,
                            MapType = RegionMapType.CameraLocation,
                            PrimaryId = newId
                        });
                    }

                    // Without an operator id, which the signature allows, the Added event is
                    // skipped. The audit log and notification are also skipped elsewhere in this
                    // method.
                    if (operatorId.HasValue)
                    {
                        await RaiseDbActionEventAsync(DeviceType.VideoCamera, DbActionType.Added, newId, camInfo.Name, (long)operatorId, tenantId);
                    }
                }
            }

            // Stored cameras whose identity was not discovered are removed. Already deleted rows
            // are skipped.
            foreach (var cam in existing)
            {
                // A null Identity is looked up as an empty string, so such a camera is removed
                // unless some discovered camera has an empty Id.
                if (cam.IsDeleted || discoveredIdentities.Contains(cam.Identity ?? string.Empty))
                {
                    continue;
                }

                await _deviceRepository.DeleteAsync(cam.Id);
                if (operatorId.HasValue)
                {
                    await RaiseDbActionEventAsync(DeviceType.VideoCamera, DbActionType.Deleted, cam.Id, cam.Name, (long)operatorId, tenantId);
                }
            }

            // The camera index is refreshed after all inserts, updates and deletes.
            await _videoService.RefreshCameraIndexAsync(videoSystemId);

            if (operatorId.HasValue)
            {
                await _appNotifier.SendNotificationAsync(
                    new Abp.UserIdentifier(tenantId, operatorId.Value),
                    "App.CamerasSyncedMessage",
                    videoSystemId.ToString(),
                    NotificationSeverity.Info);
            }

            // The result is the number of cameras discovered, not the number added or changed.
            return discovered.Count;
        }

        [AbpAuthorize("Pages.Integrations", "Pages.VideoControls.ViewLive", "Pages.VideoControls.ViewRecorded")]
        public async Task<IList<VideoCameraForViewDto>> GetCamerasByIds(CameraListDto cameraList)
        {
            // Only undeleted type-242 devices are returned, while configs are fetched for every
            // requested id.
            var query = _deviceRepository.GetAll()
                .Where(d => cameraList.CameraIds.Contains(d.Id) && (int)d.Type == 242 && !d.IsDeleted)
                .Select(d => new { d.Id, d.Name, d.Identity, d.ParentId, d.Enabled });
            var list = await query.ToListAsync();

            var configQuery = _deviceConfigRepository.GetAll()
                .Where(c => cameraList.CameraIds.Contains(c.DeviceId))
                .Select(c => new { c.DeviceId, c.ConfigData });
            var configs = await configQuery.ToListAsync();
            // ToDictionary throws ArgumentException if one DeviceId has two config rows.
            var configMap = configs.ToDictionary(c => c.DeviceId, c => c.ConfigData);

            // Results follow the order the query returned them in, not the order of CameraIds.
            // Requested ids with no matching camera are simply absent.
            return list.Select(d =>
            {
                var dto = new VideoCameraForViewDto
                {
                    Id = d.Id,
                    Name = d.Name!,
                    CameraIdentity = d.Identity!,
                    VideoSystemId = d.ParentId ?? 0,
                    IsLicensed = d.Enabled ?? false
                };

                if (configMap.TryGetValue(d.Id, out var configData) && !string.IsNullOrEmpty(configData))
                {
                    try
                    {
                        var camConfig = JsonSerializer.Deserialize<VideoCameraConfig>(configData);
                        if (camConfig?.Streams != null)
                        {
                            dto.Streams = camConfig.Streams.Select(s => new VideoCameraStreamProfileDto
                            {
                                StreamId = s.StreamReferenceId,
                                DisplayName = s.DisplayName,
                                Resolution = s.Resolution,
                                Fps = s.Fps,
                                LiveDefault = s.LiveDefault,
                                DefaultPlayback = s.DefaultPlayback,
                                LiveMode = s.LiveMode
                            }).ToList();
                        }
                    }
                    catch
                    {
                        // Config data couldn't be deserialized — leave Streams as null
                    }
                }

                return dto;
            }).ToList();
        }

        #endregion
        

        #region Helper Methods

        /// <summary>
        /// This is an upsert. It updates the first config row for the device if there is one, and
        /// otherwise inserts a new row tagged with the given tenant.
        /// </summary>
        private async Task SaveCameraConfigAsync(int deviceId, int? tenantId, string configJson)
        {
            var configRecord = await _deviceConfigRepository.FirstOrDefaultAsync(c => c.DeviceId == deviceId);
            if (configRecord != null)
            {
                configRecord.ConfigData = configJson;
                await _deviceConfigRepository.UpdateAsync(configRecord);
            }
            else
            {
                await _deviceConfigRepository.InsertAsync(new DeviceConfig
                {
                    DeviceId = deviceId,
                    TenantId = tenantId,
                    ConfigData = configJson
                });
            }
        }

        [AbpAuthorize("Pages.Integrations")]
        public async Task<VideoIntegrationConfig?> GetVideoIntegrationConfig(int deviceId)
        {
            // The stored password is cleared on the returned object, so callers of this endpoint
            // never receive it.
            var config = await ReadVideoIntegrationConfig(deviceId);
            if (config != null)
            {
                config.Password = null;
            }

            return config;
        }

        private async Task<VideoIntegrationConfig?> ReadVideoIntegrationConfig(int deviceId)
        {
            // Returns null when there is no config row or its data is empty. Malformed JSON
            // throws.
            var configRecord = await _deviceConfigRepository.FirstOrDefaultAsync(c => c.DeviceId == deviceId);
            if (configRecord == null || string.IsNullOrEmpty(configRecord.ConfigData))
            {
                return null;
            }

            return JsonSerializer.Deserialize<VideoIntegrationConfig>(
                configRecord.ConfigData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// Nothing happens when the device is null or already in the requested state. Otherwise the
        /// flag is saved first, and then the video service is told, with the full config including
        /// the password when enabling.
        /// </summary>
        private async Task EnableVideoSystem(Device? device, bool enable)
        {
            if (device == null) return;
            if (device.Enabled != enable)
            {
                device.Enabled = enable;
                await _deviceRepository.UpdateAsync(device);
                if (enable)
                {
                    var status = await ReadVideoIntegrationConfig(device.Id);
                    _videoService.EnableVideoIntegrationAsync(device.Id, status);
                }
                else
                {
                    _videoService.DisableVideoIntegrationAsync(device.Id);
                }
            }
        }

        [AbpAuthorize("Pages.IntegrationControls.Enable")]
        public async Task EnableVideoSystem(string uid)
        {
            // The uid lookup has no type filter. Any device with this DeviceUid is toggled, and an
            // unknown uid is ignored.
            var device = await _deviceRepository
                .FirstOrDefaultAsync(d => d.DeviceUid == uid);
            await EnableVideoSystem(device, true);
        }

        [AbpAuthorize("Pages.IntegrationControls.Disable")]
        public async Task DisableVideoSystem(string uid)
        {
            var device = await _deviceRepository
                .FirstOrDefaultAsync(d => d.DeviceUid == uid);
            await EnableVideoSystem(device, false);
        }

        [AbpAuthorize("Pages.Integrations.Delete")]
        public async Task DeleteSelectedItems()
        {
            // Each selected id goes through DeleteVideoSystem, so the region checks and the full
            // cascade run per item, and non-system ids are skipped.
            var selectedList = await _listAppService.GetSelectedList();
            foreach (var id in selectedList)
            {
                await DeleteVideoSystem(new EntityDto(id));
            }
        }

        private async Task<VideoIntegrationConfig> SaveVideoIntegrationConfig(int deviceId, int? tenantId, CreateOrEditVideoSystemDto input)
        {
            var configRecord = await _deviceConfigRepository.FirstOrDefaultAsync(c => c.DeviceId == deviceId);

            // An empty input password keeps the stored one. For example, editing only ServerUrl
            // with a blank password saves the new URL together with the password already on file.
            var effectivePassword = input.Password;
            if (string.IsNullOrEmpty(effectivePassword) && configRecord != null && !string.IsNullOrEmpty(configRecord.ConfigData))
            {
                var existing = JsonSerializer.Deserialize<VideoIntegrationConfig>(
                    configRecord.ConfigData,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                effectivePassword = existing?.Password;
            }

            var status = new VideoIntegrationConfig
            {
                ProviderType = input.ProviderType,
                ServerUrl = input.ServerUrl,
                Username = input.Username,
                Password = effectivePassword
            };

            // The whole config is serialized again, replacing the stored JSON entirely.
            var configJson = JsonSerializer.Serialize(status);

            if (configRecord != null)
            {
                configRecord.ConfigData = configJson;
                await _deviceConfigRepository.UpdateAsync(configRecord);
            }
            else
            {
                await _deviceConfigRepository.InsertAsync(new DeviceConfig
                {
                    DeviceId = deviceId,
                    TenantId = tenantId,
                    ConfigData = configJson
                });
            }

            // The returned config includes the effective password, which the create and update
            // paths pass on to the video service.
            return status;
        }

        #endregion
    }
}
