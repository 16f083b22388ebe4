/*
 * Sends credential configuration by reusing the user-config packet building and sending inherited
 * from SendUserConfig.
 */
using System;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using System.Text.Json;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Credential)]
    internal class SendCredentialConfig : SendUserConfig
    {
        public SendCredentialConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Builds packets with the inherited GetPackets and returns whatever error code
        /// SendConfigAsync gives, with no extra check.
        /// </summary>
        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode errorCode = ErrorCode.None;
            List<UserPacket> userPackets = await GetPackets();
            errorCode = await SendConfigAsync(userPackets);

            return errorCode;
        }
    }
}
