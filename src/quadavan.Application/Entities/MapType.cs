using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// What a CustomMap row links (callers compare them directly or cast them to int). Where the rows are
    /// ones the list base or the services write (the in-progress rows of ListAppService.StartExecute, the
    /// list-type row, a controller's credential groups, ...) the name stands for that member; the others
    /// have their own numbers.
    /// </summary>
    public static class MapType
    {
        public const MappingType AlarmUncheck = (MappingType)200;
        public const MappingType AutomationAction = MappingType.InprogressPanelList;
        public const MappingType CardToUag = (MappingType)202;
        public const MappingType CardholderRegion = (MappingType)203;
        public const MappingType Controller = (MappingType)204;
        public const MappingType ControllerCredGroup = MappingType.CredentialGroup;
        public const MappingType ControllerRegion = (MappingType)206;
        public const MappingType Controllers = (MappingType)207;
        public const MappingType CredentialGroupAccess = MappingType.InprogressPanelList;
        public const MappingType DefaultDeviceCredentialGroup = CustomMapType.DefaultCredentialGroup;
        public const MappingType Device = (MappingType)210;
        public const MappingType DeviceMap = MappingType.InprogressPanelList;
        public const MappingType EventCatText = (MappingType)212;
        public const MappingType FavouriteActionSelection = MappingType.ActionSelection;
        public const MappingType FavouriteArea = MappingType.DeviceInitialisationList;
        public const MappingType InProgess = (MappingType)215;
        public const MappingType MELLALIOCardholder = (MappingType)216;
        public const MappingType MappedAlarms = MappingType.InprogressPanelList;
        public const MappingType NetworkConnectionActive = (MappingType)218;
        public const MappingType OperatorCredGroup = MappingType.InprogressPanelList;
        public const MappingType RegionOccupancy = (MappingType)220;
        public const MappingType SelectedDevice = MappingType.InprogressPanelList;
        public const MappingType Site = (MappingType)222;
        public const MappingType Timezone = MappingType.InprogressPanelList;
        public const MappingType TzHoliday = MappingType.InprogressPanelList;
        public const MappingType UAGCAG = (MappingType)225;
        public const MappingType UserDefinedData = MappingType.UserDefinedData;
    }
}
