using System.Text.Json;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    partial class SendCredentialConfig
    {
        private readonly DeviceLogService _logService = new();

        /// <summary>Frames that SendToController collects instead of sending while EncodeAsync runs.</summary>
        private List<byte[]> _encodedPackets;

        /// <summary>
        /// The add/update frames of the users of the device data (a JSON list of UserPacket), built
        /// as SendOneUser builds them, without sending: only Active users holding access groups get
        /// one, and a user without a number gets the next free one (recorded at once, as SendOneUser does).
        /// </summary>
        protected async Task<IList<byte[]>> EncodeAsync(string deviceData)
        {
            var packets = new List<byte[]>();
            var users = string.IsNullOrEmpty(deviceData) ? null : JsonSerializer.Deserialize<List<UserPacket>>(deviceData);
            if (users == null)
            {
                return packets;
            }

            _encodedPackets = packets;
            try
            {
                foreach (var user in users)
                {
                    user.StartDate = CommonHelper.ApplyUtcDateTimeKind(user.StartDate);
                    user.EndDate = CommonHelper.ApplyUtcDateTimeKind(user.EndDate);
                    user.PanelAccessGroups ??= await GetAccessGroups(user);
                    if (user.Status == CredentialStatus.Active && user.PanelAccessGroups != null)
                    {
                        if (user.UserNo == null || user.UserNo == 0)
                        {
                            user.UserNo = await GetNextAvailableUserNumber();
                            if (user.UserNo > 0)
                            {
                                await AddUserNumber(user.CardId, user.UserNo.Value);
                            }
                        }
                        if (user.UserNo > 0)
                        {
                            await SendUserPacketAsync(user);
                        }
                    }
                }
            }
            finally
            {
                _encodedPackets = null;
            }
            return packets;
        }

        protected override Task<byte[]> SendToController(IList<byte> packet)
        {
            if (_encodedPackets != null)
            {
                _encodedPackets.Add(packet.ToArray());
                return Task.FromResult<byte[]>(null);
            }
            return base.SendToController(packet);
        }

        /// <summary>
        /// Sends the frames in order; the first one the controller does not accept ends the send
        /// with its error.
        /// </summary>
        protected async Task<ErrorCode> SendConfigAsync(IList<byte[]> packets, string deviceUid)
        {
            foreach (var packet in packets)
            {
                var erc = ConvertResponseToErrorCode(await base.SendToController(packet));
                if (erc != ErrorCode.Success)
                {
                    _logger.LogWarning($"Sending config of {deviceUid} failed: {erc:g}");
                    return erc;
                }
            }
            return ErrorCode.Success;
        }
    }
}
