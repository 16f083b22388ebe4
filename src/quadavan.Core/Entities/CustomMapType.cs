using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The CustomMap.MapType of the rows the app services and services keep per user (list selections,
    /// work in progress) or per item (custom fields of a card holder or department). Where a MappingType
    /// member means the same rows, the name stands for it (the selected ids in progress are the rows
    /// ListAppService.StartExecute writes; the done ones those UpdateCustomMapList moves them to).
    /// </summary>
    public static class CustomMapType
    {
        public const MappingType CardHolder = MappingType.UserDefinedData;
        public const MappingType Cardholder = MappingType.UserDefinedData;
        public const MappingType Department = MappingType.CardHolderDepartment;
        public const MappingType DeptField = MappingType.CardHolderDepartment;
        public const MappingType ListInProgress = MappingType.ListInProgress;
        public const MappingType DefaultCredentialGroup = (MappingType)CustomMap.CustomMapType.DefaultCredentialGroup;
        public const MappingType InProgress = MappingType.SelectedPanelList;
        public const MappingType SelectedForProcess = MappingType.InprogressPanelList;
        public const MappingType Deletion = MappingType.InprogressPanelList;
        public const MappingType Accessgroup = MappingType.SelectedPanelList;
        public const MappingType AccessgroupSelected = MappingType.InprogressPanelList;
        public const MappingType CardHoldersDetails = MappingType.InprogressPanelList;
        public const MappingType UAGDetails = MappingType.DeviceInitialisationList;
        public const MappingType UAGSelected = MappingType.DeviceInitialisationList;
        public const MappingType DeviceSelectList = MappingType.DeviceInitialisationList;
        public const MappingType Holiday = MappingType.SelectedPanelList;
        public const MappingType HolidayController = MappingType.InprogressPanelList;
        public const MappingType TimezoneControllerMap = MappingType.InprogressPanelList;
        public const MappingType TimezoneControllerMapDone = MappingType.SelectedPanelList;
        public const MappingType MELLALIOTimeSchedule = (MappingType)314;
        public const MappingType RegionsLookup = MappingType.InprogressPanelList;
        public const MappingType SelectAutomation = (MappingType)316;
        public const MappingType WmsAutomationsSelected = MappingType.InprogressPanelList;
        public const MappingType SelectedLordaVo = (MappingType)318;
        public const MappingType AutomationUmsDefaultAction = (MappingType)319;
    }
}
