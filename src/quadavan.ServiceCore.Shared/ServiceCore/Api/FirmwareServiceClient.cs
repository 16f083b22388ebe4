/*
 * Sends requests to "quadavan.S3FirmwareServiceQueue" and waits for each reply. One request lists
 * available firmware, filtered by type and an optional beta password, and the other fetches the
 * content stored at a firmware path.
 */
using quadavan.DeviceControls;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Text.Json;

namespace quadavan.ServiceCore.Api
{
    public class FirmwareServiceClient : CommonServiceClient
    {
        public static async Task<IList<FirmwareInfo>?> GetAvailableFirmwaresAsync(FirmwareType firmwareType, string? betaPassword = null)
        {
            IpcMsg<GetAvailableFirmwaresMsg> getFirmwareListMsg = new((int)IpcFirmwareEvents.IED_FIRMWARE_QUERY)
            {
                Body = new GetAvailableFirmwaresMsg
                {
                    FirmwareType = firmwareType,
                    BetaPassword = betaPassword
                }
            };

            string firmwaresStr = await SendRequestMessageAsync("quadavan.S3FirmwareServiceQueue", JsonSerializer.Serialize(getFirmwareListMsg));

            // A null or empty reply gives null, so callers cannot tell "no reply" apart from a
            // reply that deserializes to null.
            if (!string.IsNullOrEmpty(firmwaresStr))
            {
                return JsonSerializer.Deserialize<IList<FirmwareInfo>>(firmwaresStr);
            }

            return null;
        }

        /// <summary>
        /// The reply string is returned as received, without parsing, and may be empty.
        /// </summary>
        public static Task<string> FetchFirmwareContentAsync(string firmwarePath)
        {
            IpcMsg<string> fetchFirmwareMsg = new((int)IpcFirmwareEvents.IED_FIRMWARE_FETCH)
            {
                Body = firmwarePath
            };

            return SendRequestMessageAsync("quadavan.S3FirmwareServiceQueue", JsonSerializer.Serialize(fetchFirmwareMsg));
        }
    }
}
