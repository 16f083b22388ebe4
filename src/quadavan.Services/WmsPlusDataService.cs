/*
 * Consumes request messages from a queue, routes each one to a handler chosen by its message type
 * and replies with the handler's string result. The body is decoded as UTF-8 JSON only to read the
 * header's message type. The handler then receives the same raw bytes and parses them itself. Any
 * failure, from bad JSON to a handler exception, is logged, and a reply is still sent, carrying an
 * empty string when no handler produced one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using RabbitMQ.Client.Events;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared.Services;
using quadavan.Entities.Xrm;
using quadavan.ServiceCore.Shared;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using System.Data;
using quadavan.Entities.Dtos;
using quadavan.Entities;
using System.Text.Json.Serialization;
using quadavan.ServiceCore.Core;

namespace quadavan.Services
{
    public class WmsPlusDataService : UmsService, IWmsPlusDataService
    {
        private readonly ILogger<WmsPlusDataService> _logger;

        public WmsPlusDataService(ILogger<WmsPlusDataService> logger) : base("quadavan.DataServiceQueue", true)
            => (_logger) = (logger);

        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            // Starts empty so the reply sent from the finally block is defined on every failure
            // path.
            string strResponse = String.Empty;
            var reqMsgType = IpcMsgType.Null;

            try
            {
                var ipcMsg = JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(ea.Body.ToArray()));

                if (ipcMsg != null)
                {
                    reqMsgType = (IpcMsgType)ipcMsg.Header.MessageType;
                    _logger.LogInformation($"{this} OnMessageReceived {reqMsgType} tag: {ea.DeliveryTag}");

                    // No distributed cache is supplied, so handlers built here receive null for
                    // it, and a new handler is created for each message.
                    var serviceHandler = ServiceFactory.Instance.CreateServiceHandler(reqMsgType, null, _logger);

                    if (serviceHandler != null)
                    {
                        _logger.LogInformation($"{this} HandleServiceRequestAsync {reqMsgType}");
                        strResponse = await serviceHandler.HandleServiceRequestAsync(ea.Body.ToArray());
                    }
                    else
                    {
                        _logger.LogError($"{this} invalid message type {reqMsgType}");
                    }

                }
                else
                {
                    _logger.LogError($"{this} invalid request message");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"{this} {ex.Message}");
            }
            finally
            {
                var replyProperties = new RabbitMQ.Client.BasicProperties(ea.BasicProperties) { Headers = new Dictionary<string, object>() };
                replyProperties.Headers.Add("RequestMessageType", (int)reqMsgType);
                // Runs after success or after any caught failure, so each delivery gets exactly
                // one reply.
                _rmq.ReplyToClient(ea, strResponse);
                _logger.LogInformation($"{this} OnMessageReceived acked tag: {ea.DeliveryTag}");
            }
        }
    }
}
