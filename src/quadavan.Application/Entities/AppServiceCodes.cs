using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    // Codes and kinds the app services name (UserFriendlyException codes, map kinds). Where a code means
    // the same as one of ExceptionCodes it has the same number.

    public enum UmsErrorCodes
    {
        RecordNotFound = 1001,
        InvalidOperation = 1100,
        ProcessFailed = 1200
    }

    public enum ServiceErrorCodes
    {
        BadRequest = 1102,
        DuplicateRecord = 1009,
        UnableToAllocateAddress = 1301
    }

    public enum ResponseCodes
    {
        NotExists = 1001,
        NotFound = 1001,
        Duplication = 1009,
        DuplicatePin = 1010,
        NotAcceptable = 1007
    }

    public enum WmsValidationCode
    {
        RecordNotExists = 1001,
        SystemServiceError = 1200,
        OutsideOfAllocatedRegions = 1401
    }

    public enum QuadaVanExceptionCodes
    {
        Region_IdNotSpecified = 1402,
        Region_InUseCantNotDelete = 1403,
        Region_NotAllowedToDeleted = 1404,
        Region_NotFoundItemWhileProcessing = 1405
    }

    public enum ApplicationErrorCode
    {
        InvalidApiId = 1001,
        ApiKeyInuse = 1009
    }

    public enum ErrorId
    {
        RecordNotFound = 1001,
        CopyEventCategory = 1501
    }

    /// <summary>Who a controller access group list is read for.</summary>
    public enum UserMELLALIOType
    {
        CardHolderMELLALIOType,
        DeviceMELLALIOType
    }

    /// <summary>How a user's or card holder's access was given: directly, or from a department or UAG template.</summary>
    public enum TemplateType
    {
        None = 0,
        Department = 1,
        UAG = 2
    }

    /// <summary>How many controllers an imported card holder reaches: one is allocated, none or several are not.</summary>
    public enum OperationResult
    {
        Allocated,
        Unallocated,
        TooManyControllerFound
    }

    public enum TimezoneTypes
    {
        Timezone,
        WeekPlan,
        HolidayGroup
    }

    /// <summary>
    /// The two MELLALIOMap links of a UAG: the primary one from a card holder to the UAG, the secondary ones
    /// from the UAG to its controller access groups.
    /// </summary>
    public static class ConnectionMapType
    {
        public const MELLALIOMapType Primary = MELLALIOMapType.Cardholder;
        public const MELLALIOMapType Secondary = MELLALIOMapType.UAG;
    }

    /// <summary>Per-user CustomMap rows of the holiday lists (the in-progress rows and the list-type row).</summary>
    public static class CustomMapTypes
    {
        public const MappingType HolidayIdMap = MappingType.InprogressPanelList;
    }

    public static class CustomFieldType
    {
        public const MappingType AssignedToHoliday = MappingType.InprogressPanelList;
    }

    public static class DeviceMapType
    {
        public const MappingType LinksControllers = MappingType.DeviceInitialisationList;
    }
}
