using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

internal partial class RetrieveOnboardConfig
{
    /// <summary>
    /// Sends a ready-built request (unit shell header included) and returns the records of the
    /// reply, each as header, length, data. No reply ends the retrieve as RetrieveConfigDataAsync
    /// does.
    /// </summary>
    protected async Task<List<byte[]>> RequestDataAsync(List<byte> packet)
    {
        byte[] response = await SendToController(packet);
        if (response == null)
        {
            throw new Exception($"{ErrorCode.NoResponse}");
        }
        return ParseResponsePacket(response);
    }
}
