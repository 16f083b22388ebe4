/*
 * Handles user config packets of type 0x09 by turning the message's JSON into a UserPacket. A Set
 * command sends that one user, and any other command deletes the user's config. If the data is
 * missing, or the JSON deserializes to null, ErrorCode.NONE is returned and nothing is sent.
 */
using quadavan.Services.Core;
using quadavan.ServiceCommon;
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCommon.ErrorLog;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;
using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using Abp.Json;
using quadavan.APPData.Retrieve;
using System.Threading.Tasks;
using quadavan.ServiceCore.Encryption;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.USER, 0x09)]
    class UserPacketConfig : SendUserConfig
    {
        public UserPacketConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Every command other than Set goes to DeleteUserCconfig with true. The error code from
        /// whichever call ran is returned unchanged.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode error = ErrorCode.NONE;
            if (_msg.ConfigData != null)
            {
                var up = JsonSerializer.Deserialize<UserPacket>(_msg.ConfigData);
                if (up != null)
                {
                    if (_msg.ConfigCommand == quadavan.ServiceCore.Messages.ConfigCommand.Set)
                    {
                        error = await SendOneUser(up);
                    }
                    else
                    {
                        error = await DeleteUserCconfig(up, true);
                    }
                }
            }

            return error;
        }
    }
}
