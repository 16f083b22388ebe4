/*
 * Application-service base class for managing devices. It creates and deletes device records,
 * looks up names and configuration by id, UID or controller address, and pages filtered device
 * lists. It also handles base64 blob data and the regions an operator may access. Create and
 * DeleteConfigRecord hand the affected UID to handlers on the current unit of work's Completed
 * event through the shared _configUid field. Those handlers send the panel config or control
 * command and the audit log only after the unit of work finishes. Audit data flows through
 * _auditHelper and _umsAuditInfo, which derived classes are expected to assign.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Abp.Extensions;
using Abp.Runtime.Session;
using Abp.Domain.Uow;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Castle.Core.Internal;
using Microsoft.EntityFrameworkCore;

using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.Services;

using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

using quadavan.Auditing;
using quadavan.Entities.Dtos;
using System.Text;

namespace quadavan.Entities
{
    public abstract partial class quadavanCommonAppServiceBase : LordavoAppServiceBase
    {
        /// <summary>
        /// Repositories and unit-of-work manager are protected and unassigned here, so a derived
        /// service must set them before any method below is called.
        /// </summary>
        protected IRepository<Device> _deviceRepository;
        protected IRepository<RegionMap> _regionMapRepository;
        protected IRepository<DeviceConfig> _deviceConfigRepository;

        protected IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// UID of the device whose change is pushed to the panel when the unit of work completes;
        /// Create sets it, and DeleteConfigRecord sets it only if it is still empty.
        /// </summary>
        protected string _configUid;

        /// <summary>
        /// Accumulates field change logs (see AddDeviceNameChangeLog) that SendAuditLog passes to
        /// AuditHelper.
        /// </summary>
        protected UmsAuditInfo _umsAuditInfo;
        /// <summary>
        /// Created on demand by PrepareDeviceForStoring; DeleteConfigRecord uses it without
        /// creating it, so it must already be set there.
        /// </summary>
        protected AuditHelper _auditHelper;

        #region Device

        /// <summary>
        /// Maps a device by primary key into the common DTO; ParentId.Value and Address.Value throw
        /// if the stored device has no parent or address.
        /// </summary>
        protected async Task<UmsDeviceCommonDto> GetDeviceCommonDto(int id)
        {
            var entity = await _deviceRepository.GetAsync(id);
            if (entity != null)
            {
                return new UmsDeviceCommonDto
                {
                    Id = entity.Id,
                    Name = entity.Name,
                    ControllerId = entity.ParentId.Value,
                    Address = entity.Address.Value,
                    DeviceType = entity.Type
                };
            }
            return null;
        }

        /// <summary>
        /// GetDeviceName - using Primary key Id
        ///   when db parameter is not null, application will no longer use application level db context (prevent db conflict)
        /// </summary>
        /// <param name="id">The primary key Id</param>
        /// <param name="db">The database context</param>
        /// <returns></returns>
        protected async Task<string> GetDeviceName(int id, quadavanDbContext db = null)
        {
            Device item = null;

            if (db == null)
            {
                item = await _deviceRepository.GetAsync(id);
            }
            else
            {
                item = await db.Devices.FirstOrDefaultAsync(e => e.Id == id);
            }
            
            if (item != null) return item.Name;
            return null;
        }

        /// <summary>
        /// GetDeviceName - using Uid
        /// </summary>
        /// <param name="uid">The device UID</param>
        /// <returns></returns>
        protected async Task<string> GetDeviceName(string uid, quadavanDbContext db= null)
        {
            if (!string.IsNullOrEmpty(uid))
            {
                // Operator and Region UIDs do not refer to rows in the device table, so their
                // names are resolved through AuditHelper from the number encoded in the UID; every
                // other type is matched on DeviceUid.
                var deviceType = UidHelper.GetDeviceType(uid);
                switch (deviceType)
                {
                    case DeviceType.Operator:
                        return AuditHelper.GetUserName(UidHelper.GetDeviceNumber(uid), db);
                    case DeviceType.Region:
                        return AuditHelper.GetRegionName(UidHelper.GetDeviceNumber(uid), db);
                    default:
                        Device item = null;

                        if (db == null)
                        {
                            item = await _deviceRepository.FirstOrDefaultAsync(e => e.DeviceUid == uid);
                        }
                        else
                        {
                            item = await db.Devices.FirstOrDefaultAsync(e => e.DeviceUid == uid);
                        }
                        if (item != null) return item.Name;

                        break;
                }
            }
            // A null or empty uid, or a device UID with no matching row, yields null.
            return null;
        }

        /// <summary>
        /// Name lookup by controller, address and type, delegating to GetDeviceByAddress; returns
        /// null when no device matches.
        /// </summary>
        protected async Task<string> GetDeviceName(int controllerId, int address, DeviceType deviceType)
        {
            var output = await GetDeviceByAddress(new GetDeviceByAddressInput() { ControllerId = controllerId, Address = address, DeviceType = deviceType}) ;
            if (output != null)
                return output.Name;
            return null;
        }

        protected async Task<UmsDeviceCommonDto> GetDeviceByAddress(GetDeviceByAddressInput input)
        {
            // Types are compared as ints, so the match is on the numeric enum value of DeviceType.
            var item = await _deviceRepository.FirstOrDefaultAsync(x => x.ParentId == input.ControllerId && x.Address == input.Address && (int)x.Type == (int)input.DeviceType);
            if (item != null)
            {
                // Unlike GetDeviceCommonDto, DeviceType is left unset and the nullable ParentId
                // and Address are copied without unwrapping.
                return new UmsDeviceCommonDto
                {
                    Id = item.Id,
                    Name = item.Name,
                    ControllerId = item.ParentId,
                    Address = item.Address
                };
            }
            return null;
        }

        protected async Task<UmsDeviceConfigCommon> GetDeviceConfig(GetDeviceByAddressInput input)
        {
            // Finds the device synchronously by controller, address and type, then returns the
            // first configuration row for its id, or null when no device matches.
            var item = _deviceRepository.FirstOrDefault(x => x.ParentId == input.ControllerId && x.Address == input.Address && (int)x.Type == (int)input.DeviceType);
            if (item != null)
            {
                var config = CreateGetDeviceConfigQuery(item.Id, null);
                return await config.FirstOrDefaultAsync();
            }
            return null;
        }
        
        /// <summary>
        /// First configuration row for a device id, with no subtype filter.
        /// </summary>
        protected async Task<UmsDeviceConfigCommon> GetDeviceConfig(int id)
        {
            return await CreateGetDeviceConfigQuery(id, null).FirstOrDefaultAsync();
        }

        protected async Task<UmsDeviceConfigCommon> GetDeviceSubConfig(int id, int subtype)
        {
            return await CreateGetDeviceConfigQuery(id, subtype).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The handler reads _configUid when the unit of work completes, not when it is registered,
        /// so Create can set the UID after this call and a ConfigWrite is still sent. The audit log
        /// is sent whether or not a UID was set.
        /// </summary>
        protected virtual void AddConfigRecordHandle()
        {
            // Current must be non-null, so this requires an active unit of work.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!string.IsNullOrEmpty(_configUid))
                {
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
                    {
                        ConfigCommand = ConfigCommand.ConfigWrite,
                        DeviceUid = _configUid
                    });
                }
                await SendAuditLog();
            };
        }

        /// <summary>
        /// Returns the device's RegionId, or null when no device has this id.
        /// </summary>
        protected async Task<int?> GetDeviceRegionId(int id)
        {
            var data = await _deviceRepository.FirstOrDefaultAsync(id);
            if (data != null)
                return data.RegionId;

            return null;
        }

        /// <summary>
        /// DeleteConfigRecord - DB delete section
        /// </summary>
        /// <param name="id"></param>
        protected virtual async Task DeleteConfigRecord(int id)
        {
            // Registered before the delete so the panel command and audit log run only after the
            // unit of work completes; it uses a separately created context because the request's
            // context is finished by then.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    if (!string.IsNullOrEmpty(_configUid))
                    {
                        var type = UidHelper.GetDeviceType(_configUid);
                        // A controller is told to reboot; any other device is sent a ConfigDelete
                        // for its UID.
                        if (type == DeviceType.Controller) // using reboot command for controller
                        {
                            await PanelCommsServiceClient.SendControlActionAsync(ControlCommand.PanelReboot, _configUid);
                        }
                        else
                        {
                            await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
                            {
                                ConfigCommand = ConfigCommand.ConfigDelete,
                                DeviceUid = _configUid
                            });
                        }
                        //remove table data
                        db.Devices.RemoveRange(db.Devices.Where(x => x.DeviceUid == _configUid));
                    }
                }

                await _auditHelper.SendAuditLog();
            };

            // The audit helper is initialised with the device's type and name before DeleteAsync,
            // while the record still exists.
            var device = await _deviceRepository.FirstOrDefaultAsync(id);
            if (device != null)
            {
                var dto = new CreateOrEditDeviceDto()
                {
                    Type = device.Type,
                    Name = device.Name
                };
                // Operator falls back to GetCurrentUser when the session carries no user id.
                int operatorId = -1;
                if (AbpSession.UserId.HasValue)
                {
                    operatorId = (int)AbpSession.UserId.Value;
                }
                else
                {
                    operatorId = (int)GetCurrentUser().Id;
                }

                await _auditHelper.InitAsync(dto, device, operatorId, _deviceRepository, DbActionType.Deleted);

                // Devices with a UID are handled by the completion handler; devices without one
                // raise a DB action event right away instead, which needs AbpSession.UserId to
                // have a value.
                if (!string.IsNullOrEmpty(device.DeviceUid))
                {
                    if (string.IsNullOrEmpty(_configUid))
                    {
                        _configUid = device.DeviceUid;
                    }
                }
                else
                {
                    await RaiseDbActionEventAsync(device.Type, DbActionType.Deleted, (int)AbpSession.UserId.Value, device.Name);
                }

                await _deviceRepository.DeleteAsync(id);
            }
        }

        /// <summary>
        /// Inner join with the config table, so devices that have no configuration row are excluded
        /// from the result.
        /// </summary>
        protected IQueryable<UmsDeviceConfigCommon> CreateGetDeviceConfigQuery(GetCommonDevicesInput input)
        {
            // Each filter applies only when set: DeviceType.Unknown disables the type filter, a
            // blank Filter disables the name match, and a null ControllerId disables the parent
            // match.
            var query = _deviceRepository.GetAll()
                                    .WhereIf(input.DeviceTypeFilter != DeviceType.Unknown, e => (int)e.Type == (int)input.DeviceTypeFilter)
                                    .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter))
                                    .WhereIf(input.ControllerId.HasValue, e => e.ParentId == input.ControllerId && e.ParentId.HasValue);

            var dcQuery = _deviceConfigRepository.GetAll();

            return (from o in query
                    join cfg in dcQuery on o.Id equals cfg.DeviceId
                    select new UmsDeviceConfigCommon
                    {
                        Id = o.Id,
                        Name = o.Name,
                        ControllerId = o.ParentId,
                        Address = o.Address,
                        ConfigData = cfg.ConfigData
                    });
        }

        /// <summary>
        /// totalCount comes from the filtered query before sorting and paging. For example, 25
        /// matches with page size 10 and skip 20 give 5 items and a total of 25.
        /// </summary>
        protected virtual async Task<PagedResultDto<UmsDeviceCommonDto>> GetCommonAll(GetCommonDevicesInput input)
        {
            var filteredQuery = _deviceRepository.GetAll()
                    .WhereIf(input.DeviceTypeFilter != DeviceType.Unknown, e => (int)e.Type == (int)input.DeviceTypeFilter)
                    .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter))
                    .WhereIf(input.ControllerId.HasValue, e => e.ParentId == input.ControllerId && e.ParentId.HasValue);

            var query = filteredQuery
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
                    .PageBy(input);

            var totalCount = await filteredQuery.CountAsync();

            var list = await query.Select(x => new UmsDeviceCommonDto
            {
                Id = x.Id,
                Name = x.Name,
                ControllerId = x.ParentId.Value,
                Address = x.Address.Value
            }).ToListAsync();

            return new PagedResultDto<UmsDeviceCommonDto>(totalCount, list);
        }

        /// <summary>
        /// Maps the controller-level input to the common input and forces its type filter to the
        /// given type before listing.
        /// </summary>
        protected virtual Task<PagedResultDto<UmsDeviceCommonDto>> GetDeviceTypeAll(GetControllerCommonsInput input, DeviceType deviceType)
        {
            var localInput = ObjectMapper.Map<GetCommonDevicesInput>(input);
            localInput.DeviceTypeFilter = deviceType;
            return GetCommonAll(localInput);
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual Task<int> GetNextAvailableNumber(int controllerId)
        {
            // This will be implemented in a derived class
            return null;
        }

        /// <summary>
        /// Returns the lowest number in [min, max] not used by a device of this type under the
        /// controller. For min 1, max 4 and installed {1, 2}, the result is 3. When every number is
        /// used, the result is 0, which PrepareDeviceForStoring treats as allocation failure.
        /// </summary>
        protected async Task<int> GetNextAvailableDeviceNumber(int controllerId, DeviceType deviceType, int min, int max)
        {
            var installed = await _deviceRepository.GetAll().Where(dev => dev.ParentId == controllerId && dev.Type == deviceType).Select(dev => dev.Address.Value).ToListAsync();

            // If max is less than min - 1, count is negative and Enumerable.Range throws.
            int count = max - min + 1;
            return Enumerable.Range(min, count).Except(installed).FirstOrDefault();
        }

        /// <summary>
        /// Number of devices of the given type whose parent is this controller.
        /// </summary>
        protected Task<int> DeviceCount(int controllerId, DeviceType deviceType)
        {
            return _deviceRepository.GetAll().Where(dev => dev.ParentId == controllerId && dev.Type == deviceType).Select(dev =>dev.Id).CountAsync();
        }

        protected bool ValidateDoorLiftAddressRange(CreateOrEditDeviceDto input)
        {
            // Only Input and InputGroup are range-checked; they fail when TcUtility.IsRasRange
            // reports the address as in range, and every other type passes.
            if (input.Type == DeviceType.Input || input.Type == DeviceType.InputGroup) // RAS devices
            {
                 return !TcUtility.IsRasRange(input.Address.Value);
            }
            return true;
        }

        private string BuildDeviceUid(CreateOrEditDeviceDto input)
        {
            // Power supply UIDs include the parent's address as well, so ParentAddress is required
            // for those two types.
            var types = new List<DeviceType> { DeviceType.PowerSupplyUnit, DeviceType.PowerSupplyUnitExternal };
            if (types.Contains(input.Type))
            {
                if (input.ParentAddress != null)
                    return UidHelper.BuildDeviceUid(input.Type, input.ParentId.Value, input.ParentAddress.Value, input.Address.Value);
                else
                    throw new UserFriendlyException((int)ServiceErrorCodes.BadRequest, "Missing required parameter - ParentAddress is null");
            }
            else
                return UidHelper.BuildDeviceUid(input.Type, input.ParentId.Value, input.Address.Value);
        }

        /// <summary>
        /// Validates and builds a Device from the DTO without inserting it; Create performs the
        /// insert. System devices return null, which Create turns into -1.
        /// </summary>
        protected async Task<Device> PrepareDeviceForStoring(CreateOrEditDeviceDto input)
        {
            if(input.Type == DeviceType.System) 
                return null;

            var umsDevice = ObjectMapper.Map<Device>(input);
            if (AbpSession.TenantId != null)
            {
                umsDevice.TenantId = AbpSession.TenantId;
            }

            //each device has a unique Id - address is in combine with header type and parent Id
            //ensure the UID is set here!
            if (!input.ParentId.HasValue)
                throw new UserFriendlyException((int)ServiceErrorCodes.BadRequest, "Missing required parameter - ParentId is null");

            //Address == zero is not allowed
            if (!input.Address.HasValue || input.Address.Value == 0)
            {
                // A missing or zero address is replaced by the derived class's allocator, and the
                // result is copied to both the DTO and the entity, because BuildDeviceUid reads
                // the DTO.
                input.Address = await GetNextAvailableNumber(input.ParentId.Value);
                umsDevice.Address = input.Address;
            }

            // Still missing or zero means the allocator found no free number.
            if(!input.Address.HasValue || input.Address.Value == 0) {
                throw new UserFriendlyException((int)ServiceErrorCodes.UnableToAllocateAddress, L("UnableToAllocateAddress"));
            }

            umsDevice.DeviceUid = BuildDeviceUid(input);

            //if it is door, lift, input - duplicate check is on parentID and Address
            if (input.Type == DeviceType.Door || input.Type == DeviceType.Lift || input.Type == DeviceType.DoorLaneMaster || 
                input.Type == DeviceType.Input || input.Type == DeviceType.InputGroup || input.Type == DeviceType.InputModuleInternal)
            {
                if(ValidateDoorLiftAddressRange(input))
                {
                    var samplequery = await _deviceRepository.FirstOrDefaultAsync(x =>
                        (x.Type == DeviceType.Door || x.Type == DeviceType.Lift || x.Type == DeviceType.DoorLaneMaster ||
                           x.Type == DeviceType.Input || x.Type == DeviceType.InputGroup || x.Type == DeviceType.InputModuleInternal) &&
                        x.ParentId == input.ParentId && x.Address == input.Address);
                    if (samplequery != null)
                    {
                        throw new UserFriendlyException((int)ServiceErrorCodes.DuplicateRecord, L("DuplicateRecord"));
                    }
                }
                else
                {
                    throw new UserFriendlyException((int)ServiceErrorCodes.BadRequest, L("InvalidAddressValue"));
                }
            }
            else if (await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == umsDevice.DeviceUid) != null)
            {
                throw new UserFriendlyException((int)ServiceErrorCodes.DuplicateRecord, L("DuplicateRecord"));
            }

            // inject regionId from parent
            if (input.RegionId == null)
            {
                // When no region is given, the device inherits the parent device's region.
                var parent = await _deviceRepository.GetAsync(umsDevice.ParentId.Value);
                if (parent != null)
                {
                    umsDevice.RegionId = parent.RegionId;
                }
            }

            // Internal relay modules at addresses up to 3 are not audited. For example, address 2
            // is skipped and address 4 is logged. The audit is sent here, before the record is
            // inserted.
            if (umsDevice.Type != DeviceType.RelayModuleInternal || (umsDevice.Address > 3))
            {
                if (_auditHelper == null)
                {
                    _auditHelper = new AuditHelper();
                }

                // Requires a logged-in user, since UserId.Value throws when the session has none.
                await _auditHelper.InitAsync(input, umsDevice, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Added);
                await _auditHelper.SendAuditLog();
            }
            return umsDevice;
        }

        /// <summary>
        /// Inserts the prepared device and records its UID so the unit-of-work completion handler
        /// can push the config; returns the new id, or -1 for System devices.
        /// </summary>
        protected virtual async Task<int> Create(CreateOrEditDeviceDto input)
        {
            var umsDevice = await PrepareDeviceForStoring(input);
            if (umsDevice != null)
            {
                var id = await _deviceRepository.InsertAndGetIdAsync(umsDevice);
                _configUid = umsDevice.DeviceUid;
                return id;
            }
            return -1;
        }
        /// <summary>
        /// Records the old and new name in _umsAuditInfo and updates the entity in place only when
        /// the name actually differs; _umsAuditInfo must be non-null.
        /// </summary>
        protected void AddDeviceNameChangeLog(string inputName, Device device)
        {
            if (device != null && inputName != device.Name)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Name", Old = device.Name, New = inputName });
                device.Name = inputName;
            }
        }

        protected async Task SendAuditLog()
        {
            await AuditHelper.SendAuditLog(_umsAuditInfo);
        }

        /// <summary>
        /// Builds an operator DB-action event: the UID uses parent 0 with the id as address, the
        /// name travels in ParentUid and the action name in ControllerInfo. SiteId is copied from
        /// the controller when one is found.
        /// </summary>
        protected virtual async Task<bool> RaiseCommonDbActionEventAsync(DeviceType deviceType, DbActionType dbActionType, int id, string name, int? regionId, int? controllerId,
            int? cardholderId, int? userNumber)
        {
            var deviceUid = UidHelper.BuildDeviceUid(deviceType, 0, id);
            var eventInfo = new EventCosInfo()
            {
                DeviceUid = deviceUid,
                RegionId = regionId,
                ControllerId = controllerId,
                ParentUid = name,
                OperatorId = AbpSession.UserId.Value,
                TenantId = AbpSession.TenantId,
                EventCode = EventCode.OperatorDbAction,
                EventInfoData = new EventInfoData()
            };
            eventInfo.EventInfoData.ControllerInfo = dbActionType.ToString();

            if (eventInfo.ControllerId.HasValue)
            {
                var controller = await _deviceRepository.FirstOrDefaultAsync(eventInfo.ControllerId.Value);
                if (controller != null)
                {
                    eventInfo.SiteId = controller.SiteId;
                }
            }

            return await EventServiceClient.RaiseOperatorDbEventAsync(eventInfo);
        }

        /// <summary>
        /// Encrypts each non-null secret in place, so calling it twice on the same object encrypts
        /// the values twice.
        /// </summary>
        protected void EncryptControllerSecrets(ServiceCore.Shared.EnrollmentConfig panelData)
        {
            if (panelData.UserPassword != null)
            {
                panelData.UserPassword = CryptoPrivate.Encrypt(panelData.UserPassword);
            }
            if (panelData.UltraSyncPasscode != null)
            {
                panelData.UltraSyncPasscode = CryptoPrivate.Encrypt(panelData.UltraSyncPasscode);
            }
            if (panelData.SecurityPassword != null)
            {
                panelData.SecurityPassword = CryptoPrivate.Encrypt(panelData.SecurityPassword);
            }
            if (panelData.EncryptionKey != null)
            {
                panelData.EncryptionKey = CryptoPrivate.Encrypt(panelData.EncryptionKey);
            }
        }

        /// <summary>
        /// GetMatchedDeviceTypes - check from both device type Id and it's description
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        protected List<DeviceType> GetMatchedDeviceTypes(GetDevicesInput input)
        {
            // Starts from the list returned by the type-filter overload; name matching is added
            // only when the text filter is set and no specific type is selected.
            var filteredDeviceTypes = GetMatchedDeviceTypes(input.DeviceTypeFilter);
           
            if (!(string.IsNullOrWhiteSpace(input.Filter)) && input.DeviceTypeFilter == DeviceType.Unknown)
            {
                var allDeviceTypes = Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>().ToList();

                foreach (var deviceType in allDeviceTypes)
                {
                    //exclude all internal devices (do not expose internal device for search)
                    if ((int)deviceType < (int)DeviceType.OperatorModuleInternal)
                    {
                        if (deviceType != DeviceType.Unknown && deviceType != DeviceType.System && deviceType != DeviceType.LiftService 
                            && deviceType != DeviceType.DoorService && deviceType != DeviceType.EventDispatchService 
                            && deviceType != DeviceType.ListenerService && deviceType != DeviceType.NotificationService)
                        {
                            // Matching uses the localized display name, case-insensitive, so a
                            // filter such as "door" can match every type whose translated name
                            // contains it.
                            var deviceTypeValue = L(deviceType.DeclaredName());
                            if (deviceTypeValue.Contains(input.Filter, StringComparison.OrdinalIgnoreCase))
                            {
                                filteredDeviceTypes.Add(deviceType);
                            }
                        }
                    }
                }
            }

            return filteredDeviceTypes;
        }

        /// <summary>
        /// Synchronous name lookup on a caller-supplied context; returns null when the id is not
        /// found.
        /// </summary>
        protected string GetDeviceNameBackground(int id, quadavanDbContext db)
        {
            var device = db.Devices.FirstOrDefault(d => d.Id == id);
            if (device != null)
                return device.Name;

            return null;
        }

        /// <summary>
        /// Validates first with IsBase64String, so malformed input normally ends at the final
        /// throw; the catch blocks map any remaining decode failure to a localized error naming the
        /// blob type and id.
        /// </summary>
        protected byte[] GetBase64Bytes(int id, string base64Data, BlobType blobType)
        {
            string typeStr = L(blobType.ToString());

            byte[] sketchImageBytes = null;
            if (IsBase64String(base64Data))
            {
                try
                {
                    sketchImageBytes = Convert.FromBase64String(base64Data);
                }
                catch (FormatException)
                {
                    throw new UserFriendlyException(0, L("InvalidBase64Format", typeStr, id));
                }
                catch (Exception)
                {
                    throw new UserFriendlyException(0, L("InvalidBase64String", typeStr, id));
                }
            }
            else
            {
                throw new UserFriendlyException(0, L("InvalidBase64String", typeStr, id));
            }
            return sketchImageBytes;
        }

        public static bool IsBase64String(string base64)
        {
            // The decoded bytes are always fewer than the input characters, so a buffer of that
            // length is large enough; a null string throws here.
            Span<byte> buffer = new Span<byte>(new byte[base64.Length]);
            return Convert.TryFromBase64String(base64, buffer, out _);
        }

        /// <summary>
        /// Returns the blob matching both type and reference id as a base64 string, or null when
        /// there is none.
        /// </summary>
        protected async Task<string> LoadBlobData(IRepository<BlobData> blobDataRepository, int id, BlobType blobType)
        {
            var blob = await blobDataRepository.FirstOrDefaultAsync(x=> x.BlobType == blobType && x.RefId == id);
            if (blob != null)
            {
                return Convert.ToBase64String(blob.Content);
            }
            return null;
        }
        #endregion

        #region Language conversion

        /// <summary>
        /// Encodes the text as ASCII bytes; the decoder below reads the bytes as UTF-8.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(toEncode));
        }

        public static string DecodeFrom64(string base64)
        {
            byte[] data = Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(data);
        }
        #endregion
        
        /// <summary>
        /// A null userId means the current session user; the result lists the region ids from that
        /// user's permission-type region maps.
        /// </summary>
        public virtual async Task<List<int>> GetRegionIdsByOperatorAsync(long? userId)
        {
            long myUserId = -1;

            // get current login user info if the passed userId is null
            if (!userId.HasValue)
            {
                var user = await UserManager.FindByIdAsync(AbpSession.GetUserId().ToString());
                if (user == null)
                    throw new Exception("There is no current user!");

                myUserId = user.Id;
            }
            else
                myUserId = userId.Value;

            // Rows are loaded first and the region ids are projected in memory.
            return (await _regionMapRepository.GetAll()
                .Where(x => x.MapType == RegionMapType.Permission && x.PrimaryId == myUserId)
                .ToListAsync()).Select(x => x.RegionId).ToList();
        }

        /// <summary>
        /// Requires a logged-in user; regionIds must be non-empty for non-full-access users,
        /// because Min throws on an empty list.
        /// </summary>
        public virtual async Task<int> GetOperatorSingleRegionId(List<int> regionIds)
        {
            long userId = AbpSession.UserId.Value;
            var user = await _servicePermissionManager.GetUserLoginPermissionAsync(userId);
            // Full-access users get the system default region; all others get the lowest region
            // id they hold.
            int retId;
            if (user != null && user.FullAccess == true)
            {
                retId = Services.CachedManager.Instance.GetSystemDefaultRegionId();
            }
            else
            {
                retId = regionIds.Min();
            }
            return retId;
        }

    }
}
