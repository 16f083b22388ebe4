/*
 * Defines paged, sorted query inputs for list calls. GetAllCommonsInput and GetAllWmsCommonsInput
 * both derive from ABP's PagedAndSortedResultRequestDto and set MaxResultCount to 500 in their
 * constructors. Types derived from either one inherit that default and add an id or a type to
 * narrow the query. GetAlarmsInput, GetApisInput, GetCommonDevicesInput and
 * GetCredentialControllersInput derive straight from the ABP type and so keep ABP's own default
 * page size. GetAllWmsCommonsInput carries a wide set of optional filters, so a caller sets only
 * the ones it needs.
 */
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Linq.Extensions;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Only a filter, with no paging or sorting.
    /// </summary>
    public class GetAllCommonsForExcelInput
    {
        public string Filter { get; set; }
    }

    public class GetAllCommonsInput : PagedAndSortedResultRequestDto
    {
        /// <summary>
        /// The constructor replaces ABP's default MaxResultCount with 500. A caller can still set
        /// another value after construction.
        /// </summary>
        public GetAllCommonsInput()
        {
            MaxResultCount = 500;
        }

        public string Filter { get; set; }
    }

    /// <summary>
    /// Adds no members, so it is the same query as GetAllCommonsInput under a separate type name.
    /// </summary>
    public class GetAllWmsCommonsInputV3 : GetAllCommonsInput
    {
    }

    /// <summary>
    /// It shares only the ABP paged base with GetAllCommonsInput, so it repeats the 500-row default
    /// and its own Filter.
    /// </summary>
    public class GetAllWmsCommonsInput : PagedAndSortedResultRequestDto
    {
        public GetAllWmsCommonsInput()
        {
            MaxResultCount = 500;
        }

        public string Filter { get; set; }

        /// <summary>
        /// OnlySelected and AllSelected are plain bools that default to false. The id lists
        /// SelectionList, ControllerIds and SelectedItems are null unless they are set.
        /// </summary>
        public bool OnlySelected { get; set; }

        public int? RegionId { get; set; }
        public string ResponseIdFilter { get; set; }
        public string TextFilter { get; set; }
        public List<int> SelectionList { get; set; }
        public List<int> ControllerIds { get; set; }
        public int? SiteId { get; set; }
        public bool AllSelected { get; set; }
        public IList<string> Statuses { get; set; }
        public string NameFilter { get; set; }
        public string NotesFilter { get; set; }
        public bool ExactMatch { get; set; }
        public string Keyword { get; set; }
        public int? SearchId { get; set; }
        public bool isMyCardHolders { get; set; }
        public List<int> SelectedItems { get; set; }
        /// <summary>
        /// Device status filters of the region control list (WmsRegionsAppService.GetRegionsForControl).
        /// </summary>
        public IList<int> SelectedDeviceStatus { get; set; }
        public int? DeviceStatus { get; set; }
        public string OperationListQuery { get; set; }
        public bool IncludeDeleted { get; set; }
        /// <summary>
        /// These nullable bools have three states, so an unset filter can be told apart from false.
        /// </summary>
        public bool? Filter_Active { get; set; }
        public bool? Filter_Deactivated { get; set; }
        public bool? Filter_Expires { get; set; }
        public bool? Filter_Visitorrecord { get; set; }
        public string Filter_Firstname { get; set; }
        public string Filter_Lastname { get; set; }
        /// <summary>
        /// C# names are case-sensitive. Filter_FirstName and Filter_LastName are therefore separate
        /// properties from Filter_Firstname and Filter_Lastname, and each pair holds two
        /// independent values.
        /// </summary>
        public string Filter_FirstName { get; set; }
        public string Filter_LastName { get; set; }
        public string Filter_Email { get; set; }
        public string Filter_Employeenumber { get; set; }
        public string Filter_Notificationemail { get; set; }
        public string Filter_Cardholdertype { get; set; }
        public string Filter_Status { get; set; }
        /// <summary>
        /// The date and time bounds are nullable, so either end of a range may be omitted.
        /// </summary>
        public DateTime? Filter_Start { get; set; }
        public DateTime? Filter_End { get; set; }
        public DateTime? Filter_TimeStart { get; set; }
        public DateTime? Filter_TimeEnd { get; set; }
        public string Filter_CurrentCredential { get; set; }
        public string Filter_HasThisCredential { get; set; }
    }

    /// <summary>
    /// Adds an optional device id to the shared filters.
    /// </summary>
    public class GetControllerLinkInput : GetAllWmsCommonsInput
    {
        public int? DeviceId { get; set; }
    }

    /// <summary>
    /// This RegionId hides the inherited GetAllWmsCommonsInput.RegionId of the same type. Code that
    /// holds the object as the base type reads the other property.
    /// </summary>
    public class GetRegionInput : GetAllWmsCommonsInput
    {
        public int? RegionId { get; set; }
    }

    /// <summary>
    /// Adds an automation id, a trigger type and an event code to the shared filters. The two enums
    /// are not nullable, so they take their zero member when not sent.
    /// </summary>
    public class GetAutomationTrigger : GetAllWmsCommonsInput
    {
        public int? AutomationId { get; set; }

        public TriggerType TriggerType { get; set; }
        public EventCode EventCode { get; set; }
        /// <summary>
        /// MarkUnassigned, ClearFilter and FilterDoneInDb are plain bools that default to false.
        /// </summary>
        public bool MarkUnassigned { get; set; }
        public bool ClearFilter { get; set; }
        public bool FilterDoneInDb { get; set; }
    }
    
    /// <summary>
    /// Extends the 500-row default query with an optional controller id and an OnlySelected flag.
    /// </summary>
    public class GetControllerCommonsInput : GetAllCommonsInput
    {
        public int? ControllerId { get; set; }

        public bool OnlySelected { get; set; }
    }

    /// <summary>
    /// Derives straight from the ABP paged type, so its page size stays at ABP's default rather
    /// than 500. AlarmState is nullable and can be left unset.
    /// </summary>
    public class GetAlarmsInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public AlarmState? AlarmState { get; set; }

        public bool OnlySelected { get; set; }
    }

    public class GetApisInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public ApiType? ApiType { get; set; }

        public bool OnlySelected { get; set; }

        /// <summary>
        /// RegionIdsFilter is null unless set; IdFilter and DisabledFilter are nullable so they can
        /// be omitted.
        /// </summary>
        public List<int> RegionIdsFilter { get; set; }
        public int? IdFilter { get; set; }
        public string NameFilter { get; set; }
        public bool? DisabledFilter { get; set; }

        /// <summary>
        /// List holds a single DeviceType value. The enum is not nullable, so it takes its zero
        /// member when not sent.
        /// </summary>
        public DeviceType List { get; set; }
    }

    /// <summary>
    /// TemplateReportType is not nullable, so it takes ReportType's zero member when not sent.
    /// </summary>
    public class GetReportTemplateInput : GetAllWmsCommonsInput
    {
        /// <summary>
        /// Either with "None" or a specific type, plus the Patrol report (which 
        /// is a unique and special template).
        /// </summary>
        public ReportType TemplateReportType { get; set; }
    }

    /// <summary>
    /// Used to find video system camera or exit camera definitions.
    /// </summary>
    public class GetVideoCamerasInput : GetAllWmsCommonsInput
    {
        /// <summary>
        /// If specified, then only include those with their license set in the "on" or "off"
        /// position.
        /// </summary>
        public bool? LicensedFilter { get; set; }

        /// <summary>
        /// Search hints. If specified, then only a camera on the given video system is 
        /// considered.
        /// </summary>
        public int? VideoSystemId { get; set; }
    }

    /// <summary>
    /// Paged device query at ABP's default page size. DeviceTypeFilter is a non-nullable enum, so
    /// it always carries some type; ControllerId may be null.
    /// </summary>
    public class GetCommonDevicesInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public DeviceType DeviceTypeFilter { get; set; }

        public int? ControllerId { get; set; }
    }

    /// <summary>
    /// Not paged. Names a device by its type, its controller id and an optional address.
    /// </summary>
    public class GetDeviceByAddressInput
    {
        public DeviceType DeviceType { get; set; }

        public int ControllerId { get; set; }

        public int? Address { get; set; }
    }

    /// <summary>
    /// Adds a nullable card holder id to the shared filters.
    /// </summary>
    public class GetCredentialInput : GetAllWmsCommonsInput
    {
        // Filter to just those relating to this card holder.
        public int? CardholderId { get; set; }
    }

    /// <summary>
    /// Adds an optional credential group id to the shared filters.
    /// </summary>
    public class GetCredentialInGroupInput : GetAllWmsCommonsInput
    {
        public int? CredentialGroupId { get; set; }
    }

    /// <summary>
    /// Paged query at ABP's default page size, with an optional credential id and optional site and
    /// region ids.
    /// </summary>
    public class GetCredentialControllersInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }

        public int? CredentialId { get; set; }

        //filter to specific site
        public int? SiteId { get; set; }

        //filter to specific region
        public int? RegionId { get; set; }
    }
}
