/*
 * Manages card programmer devices. It creates, edits and deletes them, keeps each one's
 * configuration JSON in a separate device config row, reads and writes their programmer settings,
 * and builds a zipped interface installer for download. Update and InternalUpdateSettings only
 * write to the database. What must reach the physical programmer is left in _updateSetting and
 * _scpConnectionDto. Current_Completed is attached to the unit of work's Completed event; after
 * the data is committed it pushes those values to the programmer and sends the audit log gathered
 * by _scpAuditHelper. The list methods feed the shared select-all machinery, and
 * DeleteSelectedItems hands the stored selection to a background pass that deletes in batches.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.CardProgrammer;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.ConfigDataParser;
using quadavan.Storage;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Administration_ReaderConfigCards, AppPermissions.Pages_Administration_CardProgrammers, AppPermissions.Pages_CardHolders)]

    public partial class CardProgrammersAppService : quadavanCommonListAppServiceBase, ICardProgrammersAppService
    {
        /// <summary>
        /// Client used to read settings from the physical programmer and to push settings and
        /// connection data back to it.
        /// </summary>
        private readonly ICardProgrammer _cardProgrammer;
        /// <summary>
        /// Settings waiting to be pushed once the unit of work completes; set by
        /// InternalUpdateSettings and read by Current_Completed.
        /// </summary>
        private UpdateSettings _updateSetting;

        /// <summary>
        /// Static, so it holds the accessor passed to the most recently constructed instance; the
        /// static installer helpers read the current request's host, scheme and headers through it.
        /// </summary>
        private static IHttpContextAccessor _httpContextAccessor;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Created per service instance; it gathers change logs while a request runs and sends them
        /// from the Completed handlers.
        /// </summary>
        private ScpSettingAuditHelper _scpAuditHelper;
        /// <summary>
        /// Connection data built by Update and pushed by Current_Completed; Create never sets it,
        /// so creating a device pushes no connection.
        /// </summary>
        private ScpConnectionDto _scpConnectionDto;

        private static string _scpInterfaceInstallerZipFile = "ScpInterfaceInstaller.zip";
        /// <summary>
        /// Output folder under the temp directory; the ini file is written here and its top-level
        /// files are zipped.
        /// </summary>
        private static string _outputSubFolder = "ScpInterfaceInstaller\\Output";
        /// <summary>
        /// Serialises installer builds, because every request copies into, writes and zips the same
        /// temp folders.
        /// </summary>
        private static readonly object _installerLock = new object();

        
        public CardProgrammersAppService(IRepository<Device> deviceRepository
            ,ICardProgrammer cardProgrammer
            , IListAppService listAppService
            , IRepository<DeviceConfig> deviceConfigRepository
            , IRepository<CustomMap> customMapRepository
            , IUnitOfWorkManager unitOfWorkManager
            , ITempFileCacheManager tempFileCacheManager
            , IServicePermissionManager servicePermissionManager
            , IHttpContextAccessor httpContextAccessor)
            : base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _cardProgrammer = cardProgrammer;
            _tempFileCacheManager = tempFileCacheManager;
            _servicePermissionManager = servicePermissionManager;
            _httpContextAccessor = httpContextAccessor;
           _scpAuditHelper = new ScpSettingAuditHelper();
        }

        /// <summary>
        /// An Id above zero means edit; zero or null means create. Each branch checks its own
        /// permission before writing.
        /// </summary>
        public async Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input)
        {
       
            // Attached before any write so the device push and audit send run only once the unit
            // of work has committed.
            _unitOfWorkManager.Current.Completed += Current_Completed;
            if (input.Id > 0)
            {
                await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Administration_CardProgrammers_Edit);
                await Update(input);
            }
            else
            {
                await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Administration_CardProgrammers_Create);
                await Create(input);
            }

            // On create, input.Id is filled in by Create. _configUid holds the device UID after
            // any update, but after a create only when config data was supplied.
            return new DeviceResultDto { Id = input.Id.Value, DeviceUid = _configUid};
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_CardProgrammers_Create)]


        protected override async Task<int> Create(CreateOrEditDeviceDto input)
        {
            var umsDevice = ObjectMapper.Map<Device>(input);

            if (AbpSession.TenantId.HasValue)
            {
                umsDevice.TenantId = AbpSession.TenantId;
            }

            // The UID embeds the database-generated id, so the row is inserted first and then
            // updated with the UID built from the type, 0 and the new id.
            var id = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
            input.Id = id;

            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(input.Type, 0, id);
            umsDevice.Id = id;
            await _deviceRepository.UpdateAsync(umsDevice);

            if (input.ConfigData != null)
            {
                var deviceConfig = new DeviceConfig();
                deviceConfig.DeviceId = umsDevice.Id;
                deviceConfig.TenantId = umsDevice.TenantId;
                // The handler is chosen by device type; if none exists, ConfigData is stored as
                // null.
                var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type, 0);
                deviceConfig.ConfigData = handler?.Serialise(input.ConfigData);
                await _deviceConfigRepository.InsertAsync(deviceConfig);
                _configUid = umsDevice.DeviceUid;
            }
            
            // Audit is recorded as an addition, with the session user, after both rows are
            // written.
            await _scpAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Added);
    
 
            
         
            return input.Id.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_CardProgrammers_Edit)]
        protected virtual async Task Update(CreateOrEditDeviceDto input)
        {
            var temUmsDevice =  await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);
            Device umsDevice = temUmsDevice;
            // A missing device and a changed type are both rejected before any permission check or
            // write.
            if (umsDevice == null)
            {
                throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.InvalidOperation, L("RecordNotExistsForUpdate"));
            }

            if (input.Type != umsDevice.Type)
            {
                throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.TypeMismatched, L("DeviceTypeMismatched", umsDevice.Type));
            }

            try
            {

                // Both the stored and the requested region are checked, so a device can be moved
                // neither out of nor into a region the user may not use.
                await CheckAllowedRegionPermission(umsDevice.RegionId);
                await CheckAllowedRegionPermission(input.RegionId);


                // Audit is initialised before ObjectMapper.Map below, so the change logs compare
                // stored values with the input; after the map the entity already holds the new
                // values.
                await _scpAuditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Modified);

                _umsAuditInfo = _scpAuditHelper.GetUmsAuditInfo();

              
                AuditHelper.AddRegionChangeLog(input.RegionId, umsDevice.RegionId, _umsAuditInfo);
                AuditHelper.AddSiteChangeLog(input.SiteId, umsDevice.SiteId, _umsAuditInfo);

                // Identity goes through the secret-field helper under the label "API key" instead
                // of the plain change log.
                AuditHelper.AddSecretFieldChangeLog(input.Identity,umsDevice.Identity,"API key", _umsAuditInfo);
           

                _scpAuditHelper.AddDeviceChangesLog(false);


                ObjectMapper.Map(input, umsDevice);
                var handler = ConfigDataFactory.Instance.GetHandler(umsDevice.Type, 0);
                // The stored password is captured before the config row is overwritten, so it can
                // be compared with the new one afterwards.
                var dbConnectionPassword = string.Empty;

                var  deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == umsDevice.Id);
                if (deviceConfig == null)
                {
                        deviceConfig = new DeviceConfig();
                        deviceConfig.DeviceId = umsDevice.Id;
                        deviceConfig.TenantId = umsDevice.TenantId;
                }
                else
                {
                    if (deviceConfig.ConfigData != null)
                    { 
                          var cardProgrammerData = (CardProgrammerData) handler.Parse(deviceConfig.ConfigData);
                        dbConnectionPassword = cardProgrammerData != null ? cardProgrammerData.SecurityPassword : string.Empty;
                    }

                    // Config change logs are only added when a row already existed; a first config
                    // row gets none here.
                    _scpAuditHelper.AddChangeLogs(deviceConfig);
                }

                deviceConfig.ConfigData = handler?.Serialise(input.ConfigData);
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
                _configUid = umsDevice.DeviceUid;

                //refresh card programer connection
                var password = string.Empty;

                if (handler != null && deviceConfig.ConfigData != null)
                {
                    
                    // Parsing the freshly serialised config yields the new password. Stored "a"
                    // and new "b" gives ConnectionPasswordChanged true, while an unchanged "a"
                    // gives false. Null config data on both sides leaves both empty, which counts
                    // as unchanged.
                    var cardProgrammerData = (CardProgrammerData) handler.Parse(deviceConfig.ConfigData);

                    if (cardProgrammerData != null)
                    {
                        password = cardProgrammerData.SecurityPassword;
                    }
                    
                }

                // A null Enabled is sent as false.
                _scpConnectionDto = new ScpConnectionDto()
                {
                    Enabled = umsDevice.Enabled ?? false,
                    ScpUid = _configUid,
                    ConnectionPassword = password,
                    ConnectionPasswordChanged = password != dbConnectionPassword

                };



            }
            catch (JsonException je)
            {
                // JSON errors from parsing or serialising the config surface as a validation
                // failure carrying the parser's message.
                throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.ValidationFailed, je.Message);
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_CardProgrammers_Delete)]
        public async Task Delete(EntityDto input)
        {
            // The audit log is sent after the unit of work completes. An id with no device deletes
            // nothing and throws nothing.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                 await _scpAuditHelper.SendAuditLog();
            };

            var temUmsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            var umsDevice = temUmsDevice;
            if (umsDevice != null)
            {
                 await CheckAllowedRegionPermission(umsDevice.RegionId);
              
                // Only Type and Name are carried into the audit DTO for a deletion.
                var auditData = new CreateOrEditDeviceDto
                {
                     Type = umsDevice.Type,
                     Name = umsDevice.Name
                };
              
                await _scpAuditHelper.InitAsync(auditData, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Deleted);
                

                await _deviceRepository.DeleteAsync(umsDevice.Id);
        
            }
        }
    /// <summary>
    /// Reads the live settings from the programmer by its UID and stores them through
    /// InternalUpdateSettings, so the database copy matches the device. A missing device throws
    /// RecordNotExists. A null reply from the programmer falls through to the RequestDataFailed
    /// exception at the end.
    /// </summary>
    public async Task<CardProgrammerSettingsDto> RetrieveSettings(EntityDto input)
    {
        var temUmsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
        var umsDevice = temUmsDevice;

        if (umsDevice != null)
        {

            await CheckAllowedRegionPermission(umsDevice.RegionId);

            var temDeviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id);
            if (temDeviceConfig == null)
            {
                var deviceConfig = new DeviceConfig();
                deviceConfig.DeviceId = umsDevice.Id;
                deviceConfig.TenantId = umsDevice.TenantId;
            }



            var progSetting = await _cardProgrammer.RetrieveProgrammerSettingsAsync(umsDevice.DeviceUid);
            if (progSetting != null)
            {

                var settings = new CardProgrammerSettingsDto
                {
                    Id = input.Id,
                    ProgrammerSetting = progSetting
                };

                // This reloads the device and repeats the region check before writing the config
                // row and the audit entries.
                await InternalUpdateSettings(settings);
                return settings;
            }

        }
        else
        {
            throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.InvalidOperation, L("RecordNotExists"));
        }
    
        throw new UserFriendlyException((int) ExceptionCodes.ServiceCode.RequestDataFailed,L("RequestDataFailed"));

    }

    [HttpPost]
    public async Task UpdateSettings(CardProgrammerSettingsDto input)
    {
       
        // The handler is attached before the settings are written, so the push to the programmer
        // happens only after commit.
        _unitOfWorkManager.Current.Completed += Current_Completed;
      
        await InternalUpdateSettings(input);
          

      
    }

        /// <summary>
        /// Saves new programmer settings into the device's config row and records what must be
        /// pushed to the programmer. An unknown device id throws RecordNotExists.
        /// </summary>
        private async Task InternalUpdateSettings(CardProgrammerSettingsDto input)
        {
            var temUmsDevice = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            var umsDevice = temUmsDevice;

            if (umsDevice != null)
            {

                await CheckAllowedRegionPermission(umsDevice.RegionId);

                var temDeviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == input.Id);
                var deviceConfig = temDeviceConfig;
                if (deviceConfig == null)
                {
                    deviceConfig = new DeviceConfig();
                    deviceConfig.DeviceId = umsDevice.Id;
                    deviceConfig.TenantId = umsDevice.TenantId;
                }

                // Existing JSON is read straight into CardProgrammerData with JsonSerializer
                // rather than through the type handler. A missing row or null data starts from an
                // empty object.
                var settings = deviceConfig.ConfigData != null
                    ? JsonSerializer.Deserialize<CardProgrammerData>(deviceConfig.ConfigData)
                    : new CardProgrammerData();

                _scpAuditHelper.InitScpSettingAudit(input, umsDevice.Name, (int)AbpSession.UserId.Value);

                // Differences are logged against the stored settings before they are overwritten
                // on the next line.
                _scpAuditHelper.AddSeeingChangeLogs(input, settings.ProgrammerSettings);

                // Only ProgrammerSettings is replaced, so other stored fields such as
                // SecurityPassword keep their values.
                settings.ProgrammerSettings = input.ProgrammerSetting;

                deviceConfig.ConfigData = JsonSerializer.Serialize(settings);
              
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);

                // This is not sent here; Current_Completed pushes it after commit if it was
                // attached for this request.
                _updateSetting = new UpdateSettings()
                {
                    Uid = umsDevice.DeviceUid,
                    ProgrammerSetting = input.ProgrammerSetting
                };
            }
            else
            {
                throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.InvalidOperation, L("RecordNotExists"));
            }
        }
     /// <summary>
     /// Because this is async void, no caller can observe its exceptions, and an escaping exception
     /// can end the process; every failure is therefore caught and logged.
     /// </summary>
     private async void Current_Completed(object sender, EventArgs e)
        {
            try
            {
            if (_updateSetting != null)
            {

                var retcode = await _cardProgrammer.UpdateProgrammerSettingsAsync(_updateSetting.Uid, _updateSetting.ProgrammerSetting);

                // Only the offline-or-not-paired code produces a toast to the current user; any
                // other return code is not reported.
                if (( int) ExceptionCodes.DeviceManagerErrorCodes.CardProgrammerOfflineOrNotPaired == retcode)
                {
                    await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
                        { UserId = GetCurrentUser().Id, TenantId = GetCurrentUser().TenantId, ResourceTextMessage = "FailedToSendDataToCardProgrammer" });
                }
            }

            // The connection is pushed only when Update built it and a device UID is known.
            if (_scpConnectionDto != null && !string.IsNullOrEmpty(_configUid))
            {
                var retcode = await _cardProgrammer.UpdateProgrammerConnectionAsync(_scpConnectionDto);

                if ((int)ExceptionCodes.DeviceManagerErrorCodes.CardProgrammerOfflineOrNotPaired == retcode)
                {
                    await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
                    { UserId = GetCurrentUser().Id, TenantId = GetCurrentUser().TenantId, ResourceTextMessage = "FailedToSendDataToCardProgrammer" });
                }
            }

            // The audit log goes out last, after both pushes, unless an earlier step throws.
            await _scpAuditHelper.SendAuditLog();
            }
            catch (Exception ex)
            {
                Logger.Error("Card programmer update after unit of work completion failed.", ex);
            }

        }

        /// <summary>
        /// The build runs under the shared lock: copy the installer folder to the temp directory,
        /// write the ini into its Output subfolder, then zip that folder into the temp file cache.
        /// </summary>
        public async Task DownloadScpInterfaceInstaller(string scpApiKey, string serverURL)
        {
            var sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScpInterfaceInstaller");

            var destPath = Path.Combine(Path.GetTempPath(), "ScpInterfaceInstaller");
            

            FileDto fileDto;
            // An await cannot appear inside a lock, so only the synchronous file work runs here
            // and the notification is sent after leaving it.
            lock (_installerLock)
            {
            CopyFilesRecursively(sourcePath, destPath);

            SaveScpInterfaceIniFile(scpApiKey, serverURL);

            fileDto = GetScpInterfaceInstallerFilesDto();
            }

            // The user is told through the notification service. The zip itself is fetched
            // afterwards with FileToken from the temp file cache.
            await NotificationServiceClient.NotifyReportCompleteAsync(new ReportNotificationMsg()
            {
                TenantId = GetCurrentUser().TenantId,
                UserId = GetCurrentUser().Id,
                FileName = fileDto.FileName,
                FileType = fileDto.FileType,
                FileToken = fileDto.FileToken
            });
        }

        private static void SaveScpInterfaceIniFile(string scpApiKey, string serverURL)
        {
            // Host carries the host name and any port but no scheme, which is why IsHttps is
            // stored as a separate field.
            var hotURLHeader = _httpContextAccessor.HttpContext.Request.Host;
            // An empty or null serverURL falls back to the request's own host.
            if (string.IsNullOrEmpty(serverURL))
            {
                serverURL = hotURLHeader.ToString();
            }

            const string iniFileName = "ScpInterfaceIni.json";
            
            var outputPath = Path.Combine(Path.GetTempPath(), _outputSubFolder);
            System.IO.Directory.CreateDirectory(outputPath);


            var iniFilePath = Path.Combine(outputPath, iniFileName);

            var scpInterfaceIni = new ScpInterfaceIni
            {
                ApiKey = scpApiKey,
                ServerHostUrl = serverURL,
                IsHttps = IsSecureConnection(),
                ComPort = 1
            };

            // A readable existing ini keeps its other fields, such as ComPort, and only its key,
            // URL and scheme are refreshed. A missing or unreadable file gets a new ini with
            // ComPort 1.
            if (System.IO.File.Exists(iniFilePath))
            {
                scpInterfaceIni = ScpInterfaceIni.ReadIni(iniFilePath);
                if (scpInterfaceIni != null)
                {
                    scpInterfaceIni.ApiKey = scpApiKey;
                    scpInterfaceIni.ServerHostUrl = serverURL;
                    scpInterfaceIni.IsHttps = IsSecureConnection();
                    ScpInterfaceIni.WriteIni(iniFilePath, scpInterfaceIni);
                    return;
                }
            }

            ScpInterfaceIni.WriteIni(iniFilePath,scpInterfaceIni);
        }

        /// <summary>
        /// Besides the request's own scheme, an HTTP_X_SSL_REQUEST header equal to "1" counts as
        /// secure. Any other value, or no header, returns false.
        /// </summary>
        public static bool IsSecureConnection()
        {
            if (_httpContextAccessor.HttpContext.Request.IsHttps)
            {
                return true;
            }

            if (_httpContextAccessor.HttpContext.Request.Headers["HTTP_X_SSL_REQUEST"].Equals("1"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the zip in memory from the Output folder and stores its bytes in the temp file
        /// cache under the new FileDto's token.
        /// </summary>
        private FileDto GetScpInterfaceInstallerFilesDto()
        {
            const string contentType = "application/zip";

        

            var sourceFiles = GetScpInterfaceInstallerFiles();

            var zipFile = new FileDto(_scpInterfaceInstallerZipFile, contentType);

            using (var reportAttachmentStream = new MemoryStream())
            {
                using (var archive = new ZipArchive(reportAttachmentStream, ZipArchiveMode.Create))
                {
                    foreach (var fileInfo in sourceFiles)
                    {
                        // Entries are named by file name only, so the archive is flat.
                        using (var entryStream = archive.CreateEntry(fileInfo.Name).Open())
                        {
                            // ReadWrite sharing lets the file be read even while it is open for
                            // writing elsewhere.
                            using var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan);
                            fileStream.CopyTo(entryStream);
                            entryStream.Flush();
                        }
                    }
                }

                // ToArray runs only after the ZipArchive is disposed, because the archive writes
                // its central directory on dispose; reading the stream earlier would give an
                // incomplete zip.
                _tempFileCacheManager.SetFile(zipFile.FileToken, reportAttachmentStream.ToArray());
            }

            return zipFile;
        }

        private static List<FileInfo> GetScpInterfaceInstallerFiles()
        {

            var outputPath = Path.Combine(Path.GetTempPath(), _outputSubFolder);
           
             var directoryInfo = new DirectoryInfo(outputPath);
          
             // Only files directly in Output are returned; subfolders and their files are left out
             // of the zip.
             return directoryInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly).ToList();
        }

        /// <summary>
        /// Mirrors the tree by swapping the source prefix for the target prefix. For example,
        /// sourcePath\Output\setup.exe becomes targetPath\Output\setup.exe. Directories are created
        /// first so every file copy has a folder, and existing files are overwritten.
        /// </summary>
        private static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
        }

        /// <summary>
        /// Sets the user's default programmer. Ids that are not card programmers are rejected as
        /// not existing.
        /// </summary>
        public async Task SetCurrentUserProgrammer(EntityDto input)
    {

        var temUmsDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.Type == DeviceType.CardProgrammer);
        var programmer = temUmsDevice;
        if (programmer != null)
        {
            var userId = GetCurrentUser().Id;
            var temCustomMap = await _customMapRepository.FirstOrDefaultAsync(x => x.PrimaryId == userId &&
                                                                             x.MapType == MappingType.DefaultProgrammer);
            var updateMap = temCustomMap;
            // An existing map is changed in place and saved with the unit of work; otherwise a new
            // map is inserted, so repeated calls reuse the same map.
            if (updateMap != null)
            {
                updateMap.ItemId = programmer.Id;
                updateMap.Text = programmer.DeviceUid;
            }
            else
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    PrimaryId = (int)userId,
                    ItemId = programmer.Id,
                    Text = programmer.DeviceUid,
                    MapType = MappingType.DefaultProgrammer
                });
            }
        }
        else
        {
            throw new UserFriendlyException((int)ExceptionCodes.CommonCodes.InvalidOperation, L("RecordNotExists"));
        }

    }
    /// <summary>
    /// Returns the user's default programmer, or null when there is none or it falls outside the
    /// user's allowed regions.
    /// </summary>
    public async Task<DeviceDto> GetCurrentUserProgrammer()
    {
        var userId = GetCurrentUser().Id;

        var regionIds = await _servicePermissionManager.GetAllowedRegionsByFeatureAsync(AppPermissions.Pages_Administration_CardProgrammers, userId);
        // A map whose programmer has no region passes the region filter. Otherwise the programmer's region has to be
        // one the user is allowed.
        var temCustomMap = await _customMapRepository.FirstOrDefaultAsync(
            x => x.PrimaryId == userId && x.MapType == MappingType.DefaultProgrammer &&
                 (!_deviceRepository.GetAll().Any(d => d.Id == x.ItemId && d.RegionId != null) ||
                  _deviceRepository.GetAll().Any(d => d.Id == x.ItemId && regionIds.Contains(d.RegionId.Value))));

            var customMap = temCustomMap;
        // A map whose device no longer exists still passes the filter, because the first Any is
        // false. The lookup below then finds nothing and null is returned.
        if (customMap != null)
        {
            var umsDevice = await _deviceRepository
                .FirstOrDefaultAsync(x => x.Id == customMap.ItemId);
            if (umsDevice != null)
            {
                return new DeviceDto
                {
                    Id = umsDevice.Id,
                    Name = umsDevice.Name,
                    DeviceUid = umsDevice.DeviceUid
                };
            }
        }

        return null;
    }


    /// <summary>
    /// The query is limited to the regions the session user may see for card programmers.
    /// </summary>
    private async Task<IQueryable<DeviceDto>> GetAllQuery(GetAllWmsCommonsInput input)
    {
        var regionIds = await _servicePermissionManager.GetAllowedRegionsByFeatureAsync(AppPermissions.Pages_Administration_CardProgrammers, AbpSession.UserId);

        return CreateQuery(regionIds, input);
    }

    public async Task<PagedResultDto<DeviceDto>> GetAll(GetAllWmsCommonsInput input)
    {
        var query = await GetAllQuery(input);

        // Sorting is a Dynamic LINQ string that defaults to name ascending. The count runs on the
        // unpaged query, so 42 matches with a page size of 10 return 10 records and a total of 42.
        var pagedAndFilteredRecords = query.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting).PageBy(input);

        var totalCount = await query.CountAsync();

        var records = await pagedAndFilteredRecords.ToListAsync();

        return new PagedResultDto<DeviceDto>(
            totalCount,
            records
        );


    }

    /// <summary>
    /// The second argument tells the base whether a filter text is present.
    /// </summary>
    public Task<int> SelectAll(GetAllWmsCommonsInput input)
    {
        return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
    }

    /// <summary>
    /// Returns the ids from the first 5000 rows in sort order; any rows beyond that are not
    /// included.
    /// </summary>
    protected async override Task<IList<int>> GetAllQuery<T>(T param)
    {

        var temInput = param as GetAllWmsCommonsInput;

        var temQuery = await GetAllQuery(temInput);

        return (await temQuery.OrderBy(string.IsNullOrEmpty(temInput.Sorting) ? "name asc" : temInput.Sorting)
            .PageBy(new PagedResultRequestDto() {MaxResultCount = 5000, SkipCount = 0})
            .ToListAsync())
            .Select(x => x.Id).ToList();

    }

    /// <summary>
    /// param is ignored. The count uses a default input, so no filter or sorting from the caller
    /// applies.
    /// </summary>
    protected async override Task<int> GetAllQueryCount<T>(T param)
    {
        return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync();

    }

    /// <summary>
    /// The repository argument is ignored; the selection is always drawn from devices of the card
    /// programmer type.
    /// </summary>
    protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> _)
    {
        return GetSelectedItemsQuery(_deviceRepository, DeviceType.CardProgrammer);
    }
    
    public async Task DeleteSelectedItems()
    {
        // The background deletion starts only after this request's unit of work completes, so it
        // runs on committed data.
        _unitOfWorkManager.Current.Completed += async (sender, args) =>
        {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
        };

        await PrepareSelectedList(DeviceType.CardProgrammer);
    }
        /// <summary>
        /// Uses its own DbContext, because the pass runs after the request's unit of work has
        /// finished.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {

                // The selection is stored as SelectAll maps keyed by the user, and each ItemId is
                // one device id.
                var idsToDelete = await db.CustomMaps
                    .Where(x => x.MapType == MappingType.SelectAll && x.PrimaryId == _userId)
                    .Select(x => x.ItemId).ToListAsync();

                var mapList = new List<int>();

                foreach (var id in idsToDelete)
                {
                    var temDev = await db.Devices.FirstOrDefaultAsync(x => x.Id == id);
                    var dev = temDev;
                    if (dev != null && dev.Type == DeviceType.CardProgrammer)
                    {

                        // Raw SQL removes the row directly, bypassing the repository and its
                        // filters. A delete event is raised for each device removed.
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsDevice where Id = {id}");
                    
                        var deviceName = dev.Name;
                
                        await RaiseDbActionEventAsync(DeviceType.CardProgrammer, DbActionType.Deleted,
                            id, deviceName, _userId, _tenantId);

                      
                    }

                    // Ids that are missing or are not card programmers are also collected, so
                    // their selection entries are cleared too.
                    mapList.Add(id);

                    // The selection is cleared in batches of 10. With 23 ids, two batches of 10
                    // are cleared here, and the last 3 are removed by the final delete below.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }

                }

                // Removes whatever SelectAll rows remain for the user, including any final batch
                // of fewer than 10.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.SelectAll}");

                await db.SaveChangesAsync();
            }
        }
    }
   }
