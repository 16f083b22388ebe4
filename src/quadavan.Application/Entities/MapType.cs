using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// What a CustomMap row links (the CustomMap.MapType values that MappingType has no name for;
    /// callers compare them directly or cast them to int).
    /// </summary>
    public static class MapType
    {
        public const MappingType AlarmUncheck = (MappingType)200;
        public const MappingType AutomationAction = (MappingType)201;
        public const MappingType CardToUag = (MappingType)202;
        public const MappingType CardholderRegion = (MappingType)203;
        public const MappingType Controller = (MappingType)204;
        public const MappingType ControllerCredGroup = (MappingType)205;
        public const MappingType ControllerRegion = (MappingType)206;
        public const MappingType Controllers = (MappingType)207;
        public const MappingType CredentialGroupAccess = (MappingType)208;
        public const MappingType DefaultDeviceCredentialGroup = (MappingType)209;
        public const MappingType Device = (MappingType)210;
        public const MappingType DeviceMap = (MappingType)211;
        public const MappingType EventCatText = (MappingType)212;
        public const MappingType FavouriteActionSelection = (MappingType)213;
        public const MappingType FavouriteArea = (MappingType)214;
        public const MappingType InProgess = (MappingType)215;
        public const MappingType MELLALIOCardholder = (MappingType)216;
        public const MappingType MappedAlarms = (MappingType)217;
        public const MappingType NetworkConnectionActive = (MappingType)218;
        public const MappingType OperatorCredGroup = (MappingType)219;
        public const MappingType RegionOccupancy = (MappingType)220;
        public const MappingType SelectedDevice = (MappingType)221;
        public const MappingType Site = (MappingType)222;
        public const MappingType Timezone = (MappingType)223;
        public const MappingType TzHoliday = (MappingType)224;
        public const MappingType UAGCAG = (MappingType)225;
        public const MappingType UserDefinedData = MappingType.UserDefinedData;
    }
}
