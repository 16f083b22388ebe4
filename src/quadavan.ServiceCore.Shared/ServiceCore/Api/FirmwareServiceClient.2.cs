/*
 * Queries the firmware storage service over quadavan.S3FirmwareServiceQueue, with routing key
 * quadavan.default, for the firmware available of a given type or for the content at a given path.
 * The list query parses the reply into FirmwareInfo records, while the content fetch returns the
 * reply text unparsed.
 */
using System.Text.Json;
using quadavan.DeviceControls;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    /// <summary>
    /// Static helpers that query quadavan.S3FirmwareServiceQueue for firmware lists and content.
    /// </summary>
    public class FirmwareServiceClient : CommonServiceClient
    {
        public static async Task<IList<FirmwareInfo>?> GetAvailableFirmwaresAsync(FirmwareType firmwareType, string? betaPassword = null)
        {
            var payload = new GetAvailableFirmwaresMsg()
            {
                FirmwareType = firmwareType,
                BetaPassword = betaPassword
            };

            var msg = new IpcMsg<GetAvailableFirmwaresMsg>((ushort)MessageId.E_GetAvailableFirmwares)
            {
                Body = payload
            };

            // A null or empty reply returns null; otherwise the text is parsed as a FirmwareInfo
            // list, where a literal JSON null also yields null and malformed JSON makes
            // Deserialize throw.
            var response = await SendRequestMessageAsync("quadavan.S3FirmwareServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");

            if (!string.IsNullOrEmpty(response))
            {
                return JsonSerializer.Deserialize<IList<FirmwareInfo>>(response);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The path is sent as the bare message body, and the reply comes back as plain text.
        /// </summary>
        public static Task<string> FetchFirmwareContentAsync(string firmwarePath)
        {
            var msg = new IpcMsg<string>((ushort)MessageId.E_FetchFirmwareContent)
            {
                Body = firmwarePath
            };

            return SendRequestMessageAsync("quadavan.S3FirmwareServiceQueue", JsonSerializer.Serialize(msg), "quadavan.default");
        }
    }
}
