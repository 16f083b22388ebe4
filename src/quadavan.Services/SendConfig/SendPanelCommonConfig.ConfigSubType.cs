using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    internal partial class SendPanelCommonConfig
    {
        /// <summary>
        /// Sub-types of the UltraSync option records, as RetrieveUltraSyncOptionsConfig decodes them.
        /// </summary>
        internal new enum ConfigSubType : byte
        {
            ULTRASYNC_OPTIONS = SubHeader.UltraSyncInterfaceSettings,
            FORMAT_FILTER_AND_TEST_CALL_DATA = SubHeader.UltraSyncFilterAndTestCallSettings,
        }
    }
}
