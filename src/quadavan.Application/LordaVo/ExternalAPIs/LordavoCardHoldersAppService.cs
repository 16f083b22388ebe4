/*
 * Exposes card holder, credential, access group, department and custom field operations as
 * versioned external API endpoints. Each public method first awaits AuthorisationCheckAsync for
 * the Lordavo API type. Most methods then map the request onto an internal app service and map its
 * result back to API DTOs. The UAG and credential group listings instead query repositories
 * directly, and filter, count, sort and page the results here. The UAG listing also joins MELLALIO
 * maps in memory and resolves device group names through InitMellalioFields. Version 3 endpoints
 * add department custom field assignments, pin code handling, and controller lookups whose region
 * ids are filled from region maps.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Core.Shared;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.LordaVo.ExternalAPIs
{
    /// <summary>
    /// This permission applies to every method. Each method also runs AuthorisationCheckAsync for
    /// the Lordavo API type before doing any work.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_CardHolders)]
    public class LordavoCardHoldersAppService : ExternalApiAppServiceBase, ILordavoCardHoldersAppService
    {
        private readonly quadavan.Entities.IWmsCardHoldersAppService _cardHolderAppService;

        /// <summary>
        /// The repositories are read directly only by the UAG, credential group, region map and
        /// department custom field code below; the other operations delegate to the injected app
        /// services.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IRepository<UnifiedAccessGroup> _uagRepository;
        private readonly IRepository<Device> _deviceRepository;
        private readonly IRepository<Site> _siteRepository;
        private readonly IRepository<MELLALIOMap> _mellalioMapRepository;
        private readonly IRepository<CredentialGroup> _credGroupRepository;
        private readonly IRepository<RegionMap> _regionMapRepository;
        private readonly IWmsDepartmentsAppService _departmentsAppService;
        private readonly IWmsControllersAppService _wmsControllersAppService;
        private readonly WmsCredentialsAppService _credAppService;
        private readonly ICustomFieldsAppService _customFieldsAppService;
        private readonly IRepository<CustomMap> _customMapRepository;
        private readonly IRepository<CustomField> _customFieldRepository;

        /// <summary>
        /// Only apiServiceManager goes to the base constructor; every other dependency is kept in a
        /// readonly field set here.
        /// </summary>
        public LordavoCardHoldersAppService(IApiServiceManager apiServiceManager, IServicePermissionManager servicePermissionManager, quadavan.Entities.IWmsCardHoldersAppService cardHolderAppService, IRepository<ControllerAccessGroup> mellalioRepository, IRepository<UnifiedAccessGroup> uagRepository, IRepository<Device> deviceRepository, IRepository<Site> siteRepository, IRepository<MELLALIOMap> mellalioMapRepository, IRepository<CredentialGroup> credGroupRepository, IRepository<RegionMap> regionMapRepository, IWmsDepartmentsAppService departmentsAppService, IWmsControllersAppService wmsControllersAppService, WmsCredentialsAppService credAppService, ICustomFieldsAppService customFieldsAppService, IRepository<CustomMap> customMapRepository, IRepository<CustomField> customFieldRepository) : base(apiServiceManager)
        {
            _servicePermissionManager = servicePermissionManager;
            _cardHolderAppService = cardHolderAppService;

            _mellalioRepository = mellalioRepository;
            _uagRepository = uagRepository;
            _deviceRepository = deviceRepository;
            _siteRepository = siteRepository;
            _mellalioMapRepository = mellalioMapRepository;
            _credGroupRepository = credGroupRepository;
            _regionMapRepository = regionMapRepository;
            _departmentsAppService = departmentsAppService;
            _wmsControllersAppService = wmsControllersAppService;
            _credAppService = credAppService;
            _customFieldsAppService = customFieldsAppService;
            _customMapRepository = customMapRepository;
            _customFieldRepository = customFieldRepository;
        }

        #region Cardholders
        /// <summary>
        /// The public paging input is copied onto the internal input with OnlySelected forced to
        /// false, so callers cannot change it. The total count comes straight from the internal
        /// result.
        /// </summary>
        [ApiVersion("1")]
        public async Task<PagedResultDto<ApiCardholderSummaryDto>> GetCardholders(GetAllCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var getAllInput = new GetAllWmsCommonsInput()
            {
                Sorting = input.Sorting,
                SkipCount = input.SkipCount,
                Filter = input.Filter,
                MaxResultCount =input.MaxResultCount,
                OnlySelected = false,
            };
            var result = await _cardHolderAppService.GetAll(getAllInput);

            // Only these summary fields are copied; anything else the internal item carries is
            // left out of the response.
            var list = result.Items.Select(o => new ApiCardholderSummaryDto
            {
                Id = o.Id,
                LastName = o.LastName,
                FirstName = o.FirstName,
                Email = o.Email,
                DepartmentName = o.DepartmentName,
                EmployeeId = o.EmployeeId,
                CustomFieldsInfo = o.CustomFieldsInfo,
                LastModified = o.LastModified,
            }).ToList(); ;

            return new PagedResultDto<ApiCardholderSummaryDto>(result.TotalCount, list);
        }

        [ApiVersion("1")]
        public async Task<ApiCardHolderEdit> GetCardHolderData(EntityDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // The internal result wraps the card holder, and only its CardHolderDto part is mapped
            // to the API shape.
            var apiResult = await _cardHolderAppService.GetCardHolderForEdit(input);
            return ObjectMapper.Map<ApiCardHolderEdit>(apiResult.CardHolderDto);
        }

        [ApiVersion("1")]
        public async Task<int> CreateOrUpdateCardholder(CardHolderEdit input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // Setting UserDefinedDataDtos to null on the caller's object means user-defined data
            // sent to this version 1 endpoint never reaches CreateOrEdit.
            input.UserDefinedDataDtos = null;

            var editInput = new CreateOrEditCardHolderDto()
            {
                CardHolderDto = input,
            };

            // The returned int is whatever CreateOrEdit returns; this method adds nothing to it.
            return await _cardHolderAppService.CreateOrEdit(editInput);
        }

        [ApiVersion("1")]
        public async Task Delete(EntityDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // Delete, AddOrUpdatePhoto and DeletePhoto add no checks beyond the API check and pass
            // the input straight to the card holder service.
            await _cardHolderAppService.Delete(input);
        }

        [ApiVersion("1")]
        public async Task AddOrUpdatePhoto(PhotoDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            await _cardHolderAppService.AddOrUpdatePhoto(input);
        }

        [ApiVersion("1")]
        public async Task DeletePhoto(EntityDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            await _cardHolderAppService.DeletePhoto(input);
        }

        /// <summary>
        /// Each lookup sits in its own try because FirstAsync throws when no device matches. A
        /// missing door group leaves DoorGroupName unset but still lets the floor and alarm names
        /// resolve. This costs three queries per MELLALIO.
        /// </summary>
        private async Task InitMellalioFields(MELLALIOForViewDto mellalio)
        {
            try
            {
                // Matches on device type, on the MELLALIO's controller as parent, and on the group
                // number as the device address. No order is given, so if several devices match,
                // FirstAsync takes whichever row the database returns first.
                mellalio.DoorGroupName = await _deviceRepository.GetAll()
                    .Where(o => (int)o.Type == (int)DeviceType.DoorGroup && o.ParentId==mellalio.ControllerId && o.Address==mellalio.DoorGroupNo)
                    .Select(o=>o.Name)
                    .FirstAsync();
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                mellalio.FloorGroupName = await _deviceRepository.GetAll()
                    .Where(o => (int)o.Type == (int)DeviceType.FloorGroup && o.ParentId==mellalio.ControllerId && o.Address==mellalio.FloorGroupNo)
                    .Select(o=>o.Name)
                    .FirstAsync();
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                mellalio.AlarmGroupName = await _deviceRepository.GetAll()
                    .Where(o => (int)o.Type == (int)DeviceType.AlarmGroup && o.ParentId==mellalio.ControllerId && o.Address==mellalio.AlarmGroupNo)
                    .Select(o=>o.Name)
                    .FirstAsync();
            }
            catch (Exception)
            {
                // ignored
            }
        }
        #endregion Cardholders

        #region Credential
        /// <summary>
        /// Builds a query of UAG id, name and description but does not run it. A non-blank filter
        /// keeps rows whose name or description contains the filter text, and the leading false
        /// does not change that test. Sorting and paging are left to the caller.
        /// </summary>
        private async Task<IQueryable<UAGForViewDto>> GetAllUAGsQueryAsync(GetAllCommonsInput input)
        {
            await Task.CompletedTask;


            var userId = (await GetCurrentUserAsync()).Id;

            var filteredMellalioWithoutInclude = _uagRepository.GetAll();

            var filteredUag = filteredMellalioWithoutInclude
                .Select(o => new UAGForViewDto
                {
                    Id = o.Id,
                    Name = o.Name,
                    Description = o.Description,
                })
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter) || e.Description.Contains(input.Filter));

            return filteredUag;
        }


        [ApiVersion("1")]
        public async Task<PagedResultDto<ApiUAGForViewDto>> GetUAGs(GetAllCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var filteredUAGs = await GetAllUAGsQueryAsync(input);

            // The count runs before paging, so totalCount is the size of the whole filtered set
            // rather than the page.
            var totalCount = await filteredUAGs.CountAsync();

            // Sorting falls back to "id asc" only when Sorting is null; an empty string is passed
            // to the dynamic OrderBy as is. ToList runs the paged query here, so the loop below
            // edits materialised DTOs.
            var pagedAndFilteredRecords = filteredUAGs
                .OrderBy(input.Sorting ?? "id asc")
                .PageBy(input).ToList();

            // All CAGs and MELLALIO maps are loaded once and joined in memory for the page. This avoids
            // a query per UAG, but it reads both tables in full on every call.
            var mellalioFullLst = await _mellalioRepository.GetAll().ToListAsync();
            var mellalioMapFullLst = await _mellalioMapRepository.GetAllListAsync();

            foreach (var uag in pagedAndFilteredRecords)
            {
                try
                {
                    // This is a deferred query over the UAG's maps.
                    var mellalioMapLst = mellalioMapFullLst.Where(c => c.MapType == MELLALIOMapType.UAG && c.PrimaryId == uag.Id);
                    // A map whose MellalioId has no matching MELLALIO yields null here. Any exception in
                    // this loop only leaves this UAG's MellalioInfo unset and moves on to the next UAG.
                    var mellalioLst = mellalioMapLst.Select(o => mellalioFullLst.FirstOrDefault(o2 => o2.Id == o.MELLALIOId));

                    var resultList = new List<MELLALIOForViewDto>();
                    foreach (var c in mellalioLst)
                    {
                        // Each MELLALIO is mapped and then has its names looked up one after
                        // another, so the number of queries grows with the mapped MELLALIOs on the
                        // page.
                        var cDto = ObjectMapper.Map<MELLALIOForViewDto>(c);
                        await InitMellalioFields(cDto);

                        resultList.Add(cDto);
                    }

                    // For example, two MELLALIOs named A and B give MellalioInfo "A, B", and a UAG
                    // with no maps gets an empty string.
                    uag.MellalioInfo = string.Join(", ", resultList.Select(o => o.Name));
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // The API DTOs are mapped only after the loop, so they pick up the MellalioInfo set
            // above.
            return new PagedResultDto<ApiUAGForViewDto>(totalCount, ObjectMapper.Map<List<ApiUAGForViewDto>>(pagedAndFilteredRecords));
        }

        /// <summary>
        /// Works like the UAG query builder but projects the credential group fields, and its
        /// filter matches on name or notes. The query is returned unexecuted.
        /// </summary>
        private async Task<IQueryable<CredGroupForViewDto>> GetAllCredentialGroupQueryAsync(GetAllCommonsInput input)
        {
            await Task.CompletedTask;


            var userId = (await GetCurrentUserAsync()).Id;

            var filteredMellalioWithoutInclude = _credGroupRepository.GetAll();

            var filteredCg = filteredMellalioWithoutInclude
                .Select(o => new CredGroupForViewDto
                {
                    Id = o.Id,
                    Name = o.Name,
                    Notes = o.Notes,
                    Technology = o.Technology,
                    Type = o.Type,
                    SiteCode = o.SiteCode,
                    CardOffset = o.CardOffset,
                })
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter) || e.Notes.Contains(input.Filter));

            return filteredCg;
        }

        [ApiVersion("1")]
        public async Task<PagedResultDto<ApiCredGroupForViewDto>> GetCredentialGroups(GetAllCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var filteredCGs = await GetAllCredentialGroupQueryAsync(input);

            // Unlike GetUAGs, a null or an empty Sorting both fall back to "id asc". The paged
            // query is only composed here and runs at ToListAsync.
            var pagedAndFilteredRecords = filteredCGs
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
                .PageBy(input);

            // The count runs on the unpaged filter as a separate query, so the listing makes two
            // database round trips.
            var totalCount = await filteredCGs.CountAsync();

            var result = await pagedAndFilteredRecords.ToListAsync();

            return new PagedResultDto<ApiCredGroupForViewDto>(totalCount, ObjectMapper.Map<List<ApiCredGroupForViewDto>>(result));
        }

        [ApiVersion("1")]
        public async Task<ApiCreateOrEditCredentialDto> GetCredentialData(EntityDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var apiResult = await _credAppService.GetCredentialForEdit(input);
            // The date kinds are cleared on the internal DTO before mapping, so the API DTO
            // receives the adjusted dates.
            ConvertDatetimeTo2_1(apiResult);
            return ObjectMapper.Map<ApiCreateOrEditCredentialDto>(apiResult);
        }

        [ApiVersion("1")]
        public async Task<int> CreateOrUpdateCredential(ApiCreateOrEditCredentialDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // The Id picks the extra permission: any positive Id is treated as an update and needs
            // Edit, while 0 or a negative Id is treated as a create and needs Create. Both checks
            // come on top of the class-wide permission.
            if (input.Id > 0)
            {
                await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CardHolders_Edit);
            }
            else
            {
                await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CardHolders_Create);
            }

            return await _credAppService.CreateOrEdit(ObjectMapper.Map<CreateOrEditCredentialDto>(input));
        }

        /// <summary>
        /// This endpoint's own attribute adds the Delete permission, so a caller needs both it and
        /// the class-level permission.
        /// </summary>
        [ApiVersion("1")]
        [AbpAuthorize(AppPermissions.Pages_CardHolders_Delete)]
        public async Task DeleteCredential(EntityDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            await _credAppService.Delete(input);
        }

        [ApiVersion("1")]
        public async Task<PagedResultDto<ApiCredentialForViewDto>> GetCredentials(GetCredentialInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var result = await _credAppService.GetAllForApi(input);
            // Each returned item has its date kinds cleared in place before the list is mapped.
            // The total count passes through unchanged.
            foreach (var item in result.Items)
            {
                ConvertDatetimeTo2_1(item);
            }

            return new PagedResultDto<ApiCredentialForViewDto>(result.TotalCount, ObjectMapper.Map<List<ApiCredentialForViewDto>>(result.Items));
        }

        /// <summary>
        /// Version 1 overload: items are mapped without custom field ids. The version 3 overload
        /// below adds them.
        /// </summary>
        [ApiVersion("1")]
        public async Task<PagedResultDto<ApiDepartmentForViewDto>> GetDepartments(GetAllWmsCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var apiResult = await _departmentsAppService.GetAll(input);

            return new PagedResultDto<ApiDepartmentForViewDto>(apiResult.TotalCount, ObjectMapper.Map<List<ApiDepartmentForViewDto>>(apiResult.Items));
        }

        [ApiVersion("3")]
        public async Task<int> CreateOrUpdateDepartment(ApiDepartmentEditDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // The API DTO is mapped to the internal edit DTO, and the int from CreateOrEdit is
            // returned as is.
            var mapping = ObjectMapper.Map<DepartmentEditDto>(input);
            return await _departmentsAppService.CreateOrEdit(mapping);
        }

        /// <summary>
        /// Each present date is replaced by the same clock value marked DateTimeKind.Unspecified.
        /// The ticks stay the same and only the Kind changes, so a Utc 09:00 becomes 09:00 with no
        /// kind. Null dates stay null. Because it takes ICredentialDto, it serves both the edit DTO
        /// and the listed items.
        /// </summary>
        private void ConvertDatetimeTo2_1(ICredentialDto input)
        {
            if (input.StartDate.HasValue)
            {
                input.StartDate = DateTime.SpecifyKind(input.StartDate.Value, DateTimeKind.Unspecified);
            }
            if (input.EndDate.HasValue)
            {
                input.EndDate = DateTime.SpecifyKind(input.EndDate.Value, DateTimeKind.Unspecified);
            }
        }

        [ApiVersion("3")]
        public async Task UpdateCredentialPinCode(CredentialPinCodeDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // The pin code update and delete endpoints pass their input straight to the credential
            // service after the API check.
            await _credAppService.UpdateCredentialPinCode(input);
        }

        [ApiVersion("3")]
        public async Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            await _credAppService.DeleteCredentialPinCode(input);
        }

        [ApiVersion("3")]
        public async Task<PagedResultDto<ApiDeviceDto>> GetCredentialControllers(GetCredentialControllersInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // The API input is mapped onto the internal device input, so any paging and filtering
            // it carries are handled by GetAllForCredential.
            var getWmsDevicesInput = ObjectMapper.Map<GetWmsDevicesInput>(input);
            var result = await _wmsControllersAppService.GetAllForCredential(getWmsDevicesInput);

            //ApiV3 BugFix - NULL RegionId ==> Update to - PrimaryId from RegionMaps
            foreach(var item in result.Items)
            {
                // A RegionId in the request is applied to every returned controller. Without one,
                // each controller is looked up separately in the device region maps, which costs
                // one query per item, and gets null when no map exists.
                if (input.RegionId != null)
                {
                    item.RegionId = input.RegionId;
                }
                else
                {
                    var regionMap = await _regionMapRepository.FirstOrDefaultAsync(x => x.MapType == RegionMapType.Device && x.PrimaryId == item.Id);
                    item.RegionId = regionMap == null ? null : regionMap.RegionId;
                }
            }


            return new PagedResultDto<ApiDeviceDto>(result.TotalCount, ObjectMapper.Map<List<ApiDeviceDto>>(result.Items));
        }

        private async Task<Dictionary<int, List<int>>> GetDepartmentCustomFieldIds(List<int> departmentIds)
        {
            // Reads only the department custom maps for the given ids and pulls back just the
            // department id and the custom field id. An empty id list matches nothing and yields
            // an empty dictionary.
            var result = await _customMapRepository.GetAll().Where(cmap => cmap.MapType == CustomMapType.Department && departmentIds.Contains(cmap.PrimaryId)).Select(cmap => new { cmap.PrimaryId, cmap.ItemId }).ToListAsync();

            // Example: map rows (5,1), (5,3) and (7,2) give {5: [1, 3], 7: [2]}. Departments
            // without maps are absent from the dictionary, and duplicate rows would keep duplicate
            // ids.
            Dictionary<int, List<int>> dict = result.GroupBy(x => x.PrimaryId)
                                     .ToDictionary(g => g.Key, g => g.Select(x => x.ItemId).ToList());

            return dict;

        }
        #endregion Credential

        #region CustomField
        /// <summary>
        /// Get all cutom fields
        /// </summary>
        [ApiVersion("3")]
        public async Task<PagedResultDto<ApiCustomFieldDto>> GetCustomFields(GetAllWmsCommonsInput input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            // Paging, sorting and filtering are done by the custom field service; this method only
            // maps the items to the API DTO.
            var result = await _customFieldsAppService.GetAll(input);
            return new PagedResultDto<ApiCustomFieldDto>(result.TotalCount, ObjectMapper.Map<List<ApiCustomFieldDto>>(result.Items));
        }

        #endregion CustomField

        #region Cardholders


        /// <summary>
        /// Version 3 overload: the input is mapped from ApiCardHolderEdit, and unlike version 1 it
        /// does not clear UserDefinedDataDtos before CreateOrEdit.
        /// </summary>
        [ApiVersion("3")]
        public async Task<int> CreateOrUpdateCardholder(ApiCardHolderEdit input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            var cardHolderEdit = ObjectMapper.Map<CardHolderEdit>(input);


            var editInput = new CreateOrEditCardHolderDto()
            {
                CardHolderDto = cardHolderEdit,
            };

            return await _cardHolderAppService.CreateOrEdit(editInput);
        }


        #endregion Cardholders


        #region Department

        [ApiVersion("3")]
        public async Task<PagedResultDto<ApiDepartmentForViewDtoV3>> GetDepartments(GetAllWmsCommonsInputV3 inputV3)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            //Hand off to the App Service
            var input = ObjectMapper.Map<GetAllWmsCommonsInput>(inputV3);
            // The input mapped from the V3 input is passed to the department service, and the V3
            // listing is built from its items and total count.
            var apiResult = await _departmentsAppService.GetAll(input);

            //Map to v3
            var cfDict = await GetDepartmentCustomFieldIds(apiResult.Items.Select(x => x.Id).ToList());
            var v3ModelList = ObjectMapper.Map<List<ApiDepartmentForViewDtoV3>>(apiResult.Items);
            foreach (var v3 in v3ModelList)
            {
                // A department missing from the dictionary gets an empty list rather than null.
                // For example, with {5: [1, 3]}, department 5 gets [1, 3] and department 7 gets an
                // empty list.
                v3.CustomFields = cfDict.TryGetValue(v3.Id, out List<int> temp) ? temp : new List<int>();
            }

            //Note: Sorting,pagination,filtering are handled by the method called on this app service
            return new PagedResultDto<ApiDepartmentForViewDtoV3>(apiResult.TotalCount, v3ModelList);
        }

        [ApiVersion("3")]
        public async Task AssignDepartmentCustomFields(AssignCustomFieldsDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);
            // Assign and unassign take the same DTO type and pass its department id and custom
            // field id list to the department service. They differ only in which service method
            // they call.
            await _departmentsAppService.AssignCustomFields(input.DepartmentId, input.CustomFields);
        }

        [ApiVersion("3")]
        public async Task UnassignDepartmentCustomFields(AssignCustomFieldsDto input)
        {
            await AuthorisationCheckAsync(ApiType.Lordavo);

            await _departmentsAppService.UnassignCustomFields(input.DepartmentId, input.CustomFields);
        }

        #endregion Department
    }
}
