namespace quadavan.Entities
{
    /// <summary>
    /// What a CustomMap row links (CustomMap.MapType is an int, so the values are int constants that
    /// callers compare directly or cast).
    /// </summary>
    public static class MapType
    {
        public const int AlarmUncheck = 200;
        public const int AutomationAction = 201;
        public const int CardToUag = 202;
        public const int CardholderRegion = 203;
        public const int Controller = 204;
        public const int ControllerCredGroup = 205;
        public const int ControllerRegion = 206;
        public const int Controllers = 207;
        public const int CredentialGroupAccess = 208;
        public const int DefaultDeviceCredentialGroup = 209;
        public const int Device = 210;
        public const int DeviceMap = 211;
        public const int EventCatText = 212;
        public const int FavouriteActionSelection = 213;
        public const int FavouriteArea = 214;
        public const int InProgess = 215;
        public const int MELLALIOCardholder = 216;
        public const int MappedAlarms = 217;
        public const int NetworkConnectionActive = 218;
        public const int OperatorCredGroup = 219;
        public const int RegionOccupancy = 220;
        public const int SelectedDevice = 221;
        public const int Site = 222;
        public const int Timezone = 223;
        public const int TzHoliday = 224;
        public const int UAGCAG = 225;
        public const int UserDefinedData = 0;
    }
}
