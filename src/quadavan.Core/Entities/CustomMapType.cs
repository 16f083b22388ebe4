using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The CustomMap.MapType of the rows the app services and services keep per user (list selections,
    /// work in progress) or per item (custom fields of a card holder or department). Where a MappingType
    /// member means the same rows, the name stands for it; the per-user list states have their own numbers.
    /// </summary>
    public static class CustomMapType
    {
        public const MappingType CardHolder = MappingType.UserDefinedData;
        public const MappingType Cardholder = MappingType.UserDefinedData;
        public const MappingType Department = MappingType.CardHolderDepartment;
        public const MappingType DeptField = MappingType.CardHolderDepartment;
        public const MappingType ListInProgress = MappingType.ListInProgress;
        public const MappingType DefaultCredentialGroup = (MappingType)CustomMap.CustomMapType.DefaultCredentialGroup;
        public const MappingType InProgress = (MappingType)301;
        public const MappingType SelectedForProcess = (MappingType)302;
        public const MappingType Deletion = (MappingType)303;
        public const MappingType Accessgroup = (MappingType)304;
        public const MappingType AccessgroupSelected = (MappingType)305;
        public const MappingType CardHoldersDetails = (MappingType)306;
        public const MappingType UAGDetails = (MappingType)307;
        public const MappingType UAGSelected = (MappingType)308;
        public const MappingType DeviceSelectList = (MappingType)309;
        public const MappingType Holiday = (MappingType)310;
        public const MappingType HolidayController = (MappingType)311;
        public const MappingType TimezoneControllerMap = (MappingType)312;
        public const MappingType TimezoneControllerMapDone = (MappingType)313;
        public const MappingType MELLALIOTimeSchedule = (MappingType)314;
        public const MappingType RegionsLookup = (MappingType)315;
        public const MappingType SelectAutomation = (MappingType)316;
        public const MappingType WmsAutomationsSelected = (MappingType)317;
        public const MappingType SelectedLordaVo = (MappingType)318;
        public const MappingType AutomationUmsDefaultAction = (MappingType)319;
    }
}
