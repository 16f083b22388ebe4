/*
 * Serves cardholder, credential, access group, department and controller data to the LordaVo
 * external API, mostly by passing calls to the Wms app services and reshaping their results into
 * Api DTOs through ObjectMapper. Each public endpoint first awaits AuthorisationCheckAsync for
 * ApiType.LordaVo, so nothing is read or written until that check completes. UAG and credential
 * group listings are built here from repositories: a filtered projection query is sorted, paged
 * and counted, and UAGs are then enriched with their MELLALIO entries and device names. Credential
 * endpoints strip the DateTime kind from start and end dates, and the controller listing fills in
 * a region for each device when the caller gives none.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using quadavan.Entities;
using Asp.Versioning;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.LordaVo.ExternalAPIs;

/// <summary>
/// Every endpoint here needs the Pages.CardHolders permission and also passes
/// AuthorisationCheckAsync for the LordaVo API type. Some endpoints then check a narrower permission
/// as well.
/// </summary>
[AbpAuthorize("Pages.CardHolders")]
public class LordavoCardHoldersAppService : ExternalApiAppServiceBase, ILordavoCardHoldersAppService
{
    /// <summary>
    /// Backs the cardholder listing, edit, delete and photo endpoints; the input is passed straight
    /// through to it.
    /// </summary>
    private readonly IWmsCardHoldersAppService _cardHolderAppService;
    private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
    private readonly IRepository<UnifiedAccessGroup> _uagRepository;
    /// <summary>
    /// Used by InitMellalioFields to turn door, floor and alarm group numbers into device names.
    /// </summary>
    private readonly IRepository<Device> _deviceRepository;
    private readonly IRepository<Site> _siteRepository;
    /// <summary>
    /// Queried once per UAG in GetUAGs to find the MELLALIO entries linked to that UAG.
    /// </summary>
    private readonly IRepository<MELLALIOMap> _mellalioMapRepository;
    private readonly IRepository<CredentialGroup> _credGroupRepository;
    /// <summary>
    /// Looked up in GetCredentialControllers only when the input gives no RegionId.
    /// </summary>
    private readonly IRepository<RegionMap> _regionMapRepository;
    private readonly IWmsDepartmentsAppService _departmentsAppService;
    private readonly IWmsControllersAppService _wmsControllersAppService;
    /// <summary>
    /// Backs every credential endpoint, including the pin code ones.
    /// </summary>
    private readonly WmsCredentialsAppService _credAppService;

    /// <summary>
    /// Only apiServiceManager goes to the base constructor; the other dependencies are kept in
    /// fields for the endpoints below.
    /// </summary>
    public LordavoCardHoldersAppService(
        IApiServiceManager apiServiceManager,
        IServicePermissionManager servicePermissionManager,
        IWmsCardHoldersAppService cardHolderAppService,
        IRepository<ControllerAccessGroup> mellalioRepository,
        IRepository<UnifiedAccessGroup> uagRepository,
        IRepository<Device> deviceRepository,
        IRepository<Site> siteRepository,
        IRepository<MELLALIOMap> mellalioMapRepository,
        IRepository<CredentialGroup> credGroupRepository,
        IRepository<RegionMap> regionMapRepository,
        IWmsDepartmentsAppService departmentsAppService,
        IWmsControllersAppService wmsControllersAppService,
        WmsCredentialsAppService credAppService
    ) : base(apiServiceManager)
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
    }

    [ApiVersion("1")]
    public async Task<PagedResultDto<ApiCardholderSummaryDto>> GetCardholders(GetAllCommonsInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        // OnlySelected is always false here, and sorting, filter and paging values are copied from
        // the API input into the Wms input.
        var cardHolders =
            await _cardHolderAppService.GetAll(new GetAllWmsCommonsInput
            {
                Sorting = input.Sorting,
                SkipCount = input.SkipCount,
                Filter = input.Filter,
                MaxResultCount = input.MaxResultCount,
                OnlySelected = false,
            });

        // Only these six fields are copied, so any other fields of the Wms DTO are not returned to
        // the API caller.
        var items = cardHolders.Items.Select(o => new ApiCardholderSummaryDto
        {
            Id = o.Id,
            LastName = o.LastName,
            FirstName = o.FirstName,
            Email = o.Email,
            DepartmentName = o.DepartmentName,
            EmployeeId = o.EmployeeId,
        }).ToList();

        // TotalCount comes from the Wms service unchanged, so it counts every matching cardholder,
        // not just this page.
        return new PagedResultDto<ApiCardholderSummaryDto>(cardHolders.TotalCount, items);
    }

    [ApiVersion("1")]
    public async Task<ApiCardHolderEdit> GetCardHolderData(EntityDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        var cardHolder = await _cardHolderAppService.GetCardHolderForEdit(input);
        // Clearing the user defined data before mapping keeps it out of the returned
        // ApiCardHolderEdit; the DTO from GetCardHolderForEdit is changed in place.
        cardHolder.CardHolderDto.UserDefinedDataDtos = null;
        return ObjectMapper.Map<ApiCardHolderEdit>(cardHolder.CardHolderDto);
    }

    [ApiVersion("1")]
    public async Task<int> CreateOrUpdateCardholder(CardHolderEdit input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        // The caller's user defined data is dropped, so the edit passed on carries none, whatever
        // was sent.
        input.UserDefinedDataDtos = null;

        var dto = new CreateOrEditCardHolderDto
        {
            CardHolderDto = input
        };

        // Returns whatever int CreateOrEdit yields for the saved cardholder.
        return await _cardHolderAppService.CreateOrEdit(dto);
    }

    [ApiVersion("1")]
    public async Task Delete(EntityDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        await _cardHolderAppService.Delete(input);
    }

    [ApiVersion("1")]
    public async Task AddOrUpdatePhoto(PhotoDto input)
    {
        // Photo changes go straight to the cardholder service; no permission beyond the
        // class-level one is checked here.
        await AuthorisationCheckAsync(ApiType.LordaVo);

        await _cardHolderAppService.AddOrUpdatePhoto(input);
    }

    [ApiVersion("1")]
    public async Task DeletePhoto(EntityDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);
        
        await _cardHolderAppService.DeletePhoto(input);
    }
    
    #region Access Groups

    /// <summary>
    /// Fill controller's Name categories instead of Id
    /// </summary>
    private async Task InitMellalioFields(MELLALIOForViewDto mellalio)
    {
        // FirstAsync throws when no device matches, so each lookup has its own try block: a
        // missing door group leaves DoorGroupName unset but the floor and alarm lookups still run.
        try
        {
            // The name comes from the first DoorGroup device whose ParentId is the MELLALIO's
            // ControllerId and whose Address equals DoorGroupNo; the floor and alarm lookups
            // follow the same rule with their own type and number.
            mellalio.DoorGroupName = await _deviceRepository.GetAll()
                .Where(o => o.Type == DeviceType.DoorGroup && o.ParentId == mellalio.ControllerId && o.Address == mellalio.DoorGroupNo)
                .Select(o => o.Name)
                .FirstAsync();
        }
        catch (Exception)
        {
            // ignored
        }
        
        try
        {
            mellalio.FloorGroupName = await _deviceRepository.GetAll()
                .Where(o => o.Type == DeviceType.FloorGroup && o.ParentId == mellalio.ControllerId && o.Address == mellalio.FloorGroupNo)
                .Select(o => o.Name)
                .FirstAsync();
        }
        catch (Exception)
        {
            // ignored
        }
        
        try
        {
            mellalio.AlarmGroupName = await _deviceRepository.GetAll()
                .Where(o => o.Type == DeviceType.AlarmGroup && o.ParentId == mellalio.ControllerId && o.Address == mellalio.AlarmGroupNo)
                .Select(o => o.Name)
                .FirstAsync();
        }
        catch (Exception)
        {
            // ignored
        }
    }
    
    /// <summary>
    /// Builds but does not run a query projecting each UAG to Id, Name and Description; a non-blank
    /// Filter keeps rows whose Name or Description contains it. The query is wrapped in a completed
    /// Task so callers can await it.
    /// </summary>
    private Task<IQueryable<UAGForViewDto>> GetAllUAGsQueryAsync(GetAllCommonsInput input)
    {
        var userId = GetCurrentUser().Id;

        var query = _uagRepository.GetAll()
            .Select(o => new UAGForViewDto
            {
                Id = o.Id,
                Name = o.Name,
                Description = o.Description
            })
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                e => false || e.Name.Contains(input.Filter) || e.Description.Contains(input.Filter));
        return Task.FromResult(query);
    }

    [ApiVersion("1")]
    public async Task<PagedResultDto<ApiUAGForViewDto>> GetUAGs(GetAllCommonsInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        var filteredSites = await GetAllUAGsQueryAsync(input);

        // Sorting is a dynamic LINQ string such as "name desc", falling back to "id asc"; PageBy
        // then skips SkipCount rows and takes MaxResultCount, so 20 and 10 give rows 21 to 30.
        var pagedAndFilteredSites = filteredSites
            .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
            .PageBy(input);

        // Counted on the filtered but unpaged query, so totalCount reflects every match rather
        // than the page size.
        var totalCount = await filteredSites.CountAsync();
        var uags = await pagedAndFilteredSites.ToListAsync();

        foreach (var uag in uags)
        {
            // A MELLALIO map belongs to this UAG when either UAGId or LongUAGId equals its id. This
            // costs one query per UAG in the page, plus up to three name lookups per MELLALIO.
            var cags = (await _mellalioMapRepository.GetAll()
                .Where(o => o.UAGId == uag.Id || o.LongUAGId == uag.Id)
                .Select(o => o.MELLALIO)
                .ToListAsync())
                .Select(ObjectMapper.Map<MELLALIOForViewDto>)
                .ToList();

            // Each mapped MELLALIO gets its door, floor and alarm group names filled before the
            // list is attached to the UAG.
            foreach (var mellalio in cags)
            {
                await InitMellalioFields(mellalio);
            }

            uag.ControllerAccessGroups = cags;
        }

        // Each UAG already holds its ControllerAccessGroups here, so the mapping carries them into
        // the API DTOs.
        return new PagedResultDto<ApiUAGForViewDto>(
            totalCount,
            base.ObjectMapper.Map<List<ApiUAGForViewDto>>(uags)
        );
    }
    
    /// <summary>
    /// Follows the UAG query pattern, projecting technology, type, site code and card offset as
    /// well; Filter matches against Name or Notes.
    /// </summary>
    private Task<IQueryable<CredGroupForViewDto>> GetAllCredentialGroupQueryAsync(GetAllCommonsInput input)
    {
        var userId = GetCurrentUser().Id;

        var query = _credGroupRepository.GetAll()
            .Select(o => new CredGroupForViewDto
            {
                Id = o.Id,
                Name = o.Name,
                Notes = o.Notes,
                Technology = o.Technology,
                Type = o.Type,
                SiteCode = o.SiteCode,
                CardOffset = o.CardOffset
            })
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                e => false || e.Name.Contains(input.Filter) || e.Notes.Contains(input.Filter));
        return Task.FromResult(query);
    }

    [ApiVersion("1")]
    public async Task<PagedResultDto<ApiCredGroupForViewDto>> GetCredentialGroups(GetAllCommonsInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        var filteredSites = await GetAllCredentialGroupQueryAsync(input);

        var pagedAndFilteredSites = filteredSites
            .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
            .PageBy(input);

        // As in GetUAGs, the total comes from the unpaged query; credential groups get no further
        // enrichment.
        var totalCount = await filteredSites.CountAsync();
        var credGroups = await pagedAndFilteredSites.ToListAsync();
        
        return new PagedResultDto<ApiCredGroupForViewDto>(
            totalCount,
            base.ObjectMapper.Map<List<ApiCredGroupForViewDto>>(credGroups)
        );
    }
    
    #endregion

    #region Credentials

    [ApiVersion("1")]
    public async Task<ApiCreateOrEditCredentialDto> GetCredentialData(EntityDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);
        
        var cred = await _credAppService.GetCredentialForEdit(input);
        // Dates are made Unspecified before mapping, so the API receives them without a UTC or
        // local kind.
        ConvertDatetimeTo2_1(cred);
        
        return ObjectMapper.Map<ApiCreateOrEditCredentialDto>(cred);
    }

    /// <returns>Id of created or edited object</returns>
    [ApiVersion("1")]
    public async Task<int> CreateOrUpdateCredential(ApiCreateOrEditCredentialDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        // An Id above zero is treated as an edit and needs Pages.CardHolders.Edit; zero or a
        // negative Id is a create and needs Pages.CardHolders.Create. A failed check throws before
        // anything is saved.
        if (input.Id > 0)
        {
            await PermissionChecker.AuthorizeAsync("Pages.CardHolders.Edit");
        }
        else
        {
            await PermissionChecker.AuthorizeAsync("Pages.CardHolders.Create");
        }

        return await _credAppService.CreateOrEdit(ObjectMapper.Map<CreateOrEditCredentialDto>(input));
    }

    /// <summary>
    /// This attribute adds the Delete permission on top of the class-level Pages.CardHolders
    /// requirement.
    /// </summary>
    [Abp.Authorization.AbpAuthorize("Pages.CardHolders.Delete")]
    [ApiVersion("1")]
    public async Task DeleteCredential(EntityDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        await _credAppService.Delete(input);
    }

    /// <summary>
    /// Converts datetime to version 2.1
    /// </summary>
    [ApiVersion("1")]
    public async Task<PagedResultDto<ApiCredentialForViewDto>> GetCredentials(GetCredentialInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        var result = await _credAppService.GetAllForApi(input);

        // Each item's dates are changed in place before the list is mapped to API DTOs.
        foreach (var item in result.Items)
        {
            ConvertDatetimeTo2_1(item);
        }
        
        return new PagedResultDto<ApiCredentialForViewDto>(result.TotalCount,
            ObjectMapper.Map<List<ApiCredentialForViewDto>>(result.Items));
    }

    [ApiVersion("1")]
    public async Task<PagedResultDto<ApiDepartmentForViewDto>> GetDepartments(GetAllWmsCommonsInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);

        // Input goes through unchanged, so filtering, sorting and paging follow the departments
        // service's rules.
        var departments = await _departmentsAppService.GetAll(input);

        return new PagedResultDto<ApiDepartmentForViewDto>(departments.TotalCount,
            ObjectMapper.Map<List<ApiDepartmentForViewDto>>(departments.Items));
    }

    /// <summary>
    /// Converts DateTime return type to unspecified (required for version 2.1)
    /// </summary>
    private void ConvertDatetimeTo2_1<T>(T input) where T : ICredentialDto
    {
        // SpecifyKind keeps the ticks and changes only Kind: a Utc value of 09:00 stays 09:00 but
        // becomes Unspecified. A null date is left as it is, and the DTO is updated through the
        // interface setters.
        if (input.StartDate != null)
        {
            input.StartDate = DateTime.SpecifyKind(input.StartDate.Value, DateTimeKind.Unspecified);
        }

        if (input.EndDate != null)
        {
            input.EndDate = DateTime.SpecifyKind(input.EndDate.Value, DateTimeKind.Unspecified);
        }
    }
    
    /// <summary>
    /// Pin code changes pass straight to the credential service once the API check completes; no
    /// narrower permission is checked.
    /// </summary>
    [ApiVersion("3")]
    public async Task UpdateCredentialPinCode(CredentialPinCodeDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);
        
        await _credAppService.UpdateCredentialPinCode(input);
    }
    
    [ApiVersion("3")]
    public async Task DeleteCredentialPinCode(DeleteCredentialPinCodeDto input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);
        
        await _credAppService.DeleteCredentialPinCode(input);
    }

    #endregion
    
    #region Controllers

    /// <summary>
    /// RegionId is given from input, otherwise region is checked for current controller.
    /// </summary>
    [ApiVersion("3")]
    public async Task<PagedResultDto<ApiDeviceDto>> GetCredentialControllers(GetCredentialControllersInput input)
    {
        await AuthorisationCheckAsync(ApiType.LordaVo);
        
        // The API input is mapped to the Wms device input shape before controllers are queried.
        var inputConverted = ObjectMapper.Map<GetWmsDevicesInput>(input);
        var result = await _wmsControllersAppService.GetAllForCredential(inputConverted);

        foreach (var item in result.Items)
        {
            // When the input gives a RegionId, every device gets it and the ?? skips the lookup;
            // otherwise each device runs its own query for a Devices RegionMap whose PrimaryId is
            // the device id, and gets null if none exists.
            item.RegionId = input.RegionId ?? (
                (await _regionMapRepository.FirstOrDefaultAsync(x =>
                        x.MapType == RegionMapType.Devices &&
                        x.PrimaryId == item.Id))?.RegionId
            );
        }

        return new PagedResultDto<ApiDeviceDto>(result.TotalCount,
            ObjectMapper.Map<List<ApiDeviceDto>>(result.Items));
    }

    #endregion
}
