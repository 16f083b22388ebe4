/*
 * Client for the service distribution endpoints: each method wraps its arguments in an IpcMsg with
 * its own message type, serializes it to JSON and sends it to "servicedistribution.request" or
 * "servicedistribution.panelservice". Queries and registrations use SendRpcMessageAsync and return
 * the raw reply string for the caller to parse, while deregistration and license cache updates are
 * published as persistent messages and return only the publish result. No state is kept between
 * calls.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class ServiceDistributionClient : CommonServiceClient
    {
        /// <summary>
        /// Default capacity sent by RegisterPanelServiceAsync when the caller gives none.
        /// </summary>
        public const int DefaultControllerCapacity = 1000;

        /// <summary>
        /// The caller's queue name is the whole body; the reply is returned unparsed.
        /// </summary>
        public static Task<string> GetUnAllocatedControllers(string queueName)
        {
            IpcMsg<string> message = new IpcMsg<string>(IpcMessageType.GetUnallocatedDevices);
            message.Body = queueName;

            string jsondata = JsonSerializer.Serialize(message);
            return SendRpcMessageAsync("servicedistribution.request", jsondata);
        }

        public static Task<string> KeepAliveAsync(string queueName)
        {
            IpcMsg<string> message = new IpcMsg<string>(IpcMessageType.KeepAliveController);
            message.Body = queueName;

            string jsondata = JsonSerializer.Serialize(message);
            return SendRpcMessageAsync("servicedistribution.request", jsondata);
        }

        /// <summary>
        /// With nextAvailable left false, only the id is looked up; true is passed through in the
        /// body unchanged.
        /// </summary>
        public static Task<string> GetPanelRegisteredInfoAsync(int id, bool nextAvailable = false)
        {
            IpcMsg<ServiceGetRegisterInfoMsg> message = new IpcMsg<ServiceGetRegisterInfoMsg>(IpcMessageType.GetServiceRegisteredInfo);
            message.Body = new ServiceGetRegisterInfoMsg
            {
                Id = id,
                NextAvailable = nextAvailable
            };
            return SendRpcMessageAsync("servicedistribution.panelservice", JsonSerializer.Serialize(message));
        }

        /// <summary>
        /// Pairs the path key with the queue name that should receive traffic for it; the reply
        /// string is returned as is.
        /// </summary>
        public static Task<string> RegisterPanelConnectionAsync(string pathKey, string queueName)
        {
            IpcMsg<ServiceRegisterPanelMsg> message = new IpcMsg<ServiceRegisterPanelMsg>(IpcMessageType.TransactionRegisterIn);
            message.Body = new ServiceRegisterPanelMsg
            {
                PathSignature = pathKey,
                QueueName = queueName
            };

            return SendRpcMessageAsync("servicedistribution.panelservice", JsonSerializer.Serialize(message));
        }

        public static Task<string> RegisterPanelServiceAsync(int capacity = DefaultControllerCapacity)
        {
            IpcMsg<ServiceRegisterServerMsg> message = new IpcMsg<ServiceRegisterServerMsg>(IpcMessageType.RegisterPanelService);
            message.Body = new ServiceRegisterServerMsg
            {
                Capacity = capacity
            };
            return SendRpcMessageAsync("servicedistribution.panelservice", JsonSerializer.Serialize(message));
        }

        public static Task<string> RegisterEventServiceAsync()
        {
            IpcMsg<ServiceRegisterServerMsg> message = new IpcMsg<ServiceRegisterServerMsg>(IpcMessageType.RegisterEventService);
            // An empty body leaves Capacity at its default value, unlike
            // RegisterPanelServiceAsync.
            message.Body = new ServiceRegisterServerMsg();
            return SendRpcMessageAsync("servicedistribution.panelservice", JsonSerializer.Serialize(message));
        }

        /// <summary>
        /// Sends only the path key, leaving QueueName unset, and publishes instead of calling, so
        /// no reply comes back.
        /// </summary>
        public static Task<bool> DeregisterPanelConnectionAsync(string pathKey)
        {
            IpcMsg<ServiceRegisterPanelMsg> message = new IpcMsg<ServiceRegisterPanelMsg>(IpcMessageType.TransactionRegisterOut);
            message.Body = new ServiceRegisterPanelMsg
            {
                PathSignature = pathKey
            };

            return PublishPersistMessageAsync("servicedistribution.panelservice", JsonSerializer.Serialize(message));
        }

        public static Task<bool> UpdateTenantLicense(int tenantId)
        {
            IpcMsg<ServiceUpdateLicenseMsg> message = new IpcMsg<ServiceUpdateLicenseMsg>(IpcMessageType.UpdateLicenseCache);
            message.Body = new ServiceUpdateLicenseMsg
            {
                TenantId = tenantId
            };

            // Carries only the tenant id; the bool is the publish result, not a confirmation that
            // the cache was updated.
            return PublishPersistMessageAsync("servicedistribution.request", JsonSerializer.Serialize(message));
        }

        public static Task<bool> UpdateLordaVoLicense()
        {
            // No body is set, so only the message type reaches the receiver.
            IpcMsg<object> message = new IpcMsg<object>(IpcMessageType.UpdateLordaVoLicenseCache);
            // Body is null

            return PublishPersistMessageAsync("servicedistribution.request", JsonSerializer.Serialize(message));
        }

        public static async Task<LicenceInfoDto?> GetLordaVoLicense()
        {
            IpcMsg<object> message = new IpcMsg<object>(IpcMessageType.GetLordaVoLicense);
            
            string result = await SendRpcMessageAsync("servicedistribution.request", JsonSerializer.Serialize(message));
            
            // An empty reply or the literal "NotLicensed" yields null; any other reply is
            // deserialized with default options.
            if (!string.IsNullOrEmpty(result) && result != "NotLicensed")
            {
                return JsonSerializer.Deserialize<LicenceInfoDto>(result);
            }
            return null;
        }
    }
}
