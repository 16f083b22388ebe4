/*
 * Shared numeric limits for identities, names and related fields, plus an event category template
 * offset and the send/retrieve option values.
 */
namespace quadavan.ServiceCore.Shared {
    public class DeviceConsts {
        public const int MinIdentityLength = 1;
        public const int MaxIdentityLength = 255;

        public const int MaxAlarmResponseLength = 1024;

        public const int MinNameLength = 1;
        public const int MaxEntityNameLength = 30;
        public const int MaxAppNameLength = 100;
        public const int MaxNameLength = 100;
        public const int MaxAddressLength = 10;
        public const int MaxDeviceGuidLength = 100;

        // for retrieving event category templates
        public const int EventCatTemplateTypeOffset = 500;

        // for controller send retrieve option
        public const int SendRetrieveOption_AllProgramming = 0;
        /// <summary>
        /// ControlHelper.BuildControllerSendRetrieveRequestUid falls back to AllProgramming (0)
        /// when no Option parameter parses, and treats only Cardholders (2) differently.
        /// </summary>
        public const int SendRetrieveOption_InstallerOnly = 1;
        public const int SendRetrieveOption_Cardholders = 2;
    }
}
