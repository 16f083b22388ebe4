/*
 * Request methods await a string reply through SendRequestMessageAsync, while deregistration and
 * license updates go through PublishMessageAsync and only yield a bool. Each method builds an
 * IpcMsg tagged with its own MessageID, with a body holding a queue name, ids or a capacity as
 * needed. Panel operations route with "PanelService", event-service registration with
 * "EventService", and queue and license calls with "quadavan.default". GetLordaVoLicense is the
 * only method that parses its reply.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Text.Json;
namespace quadavan.ServiceCore.Api;

/// <summary>
/// Static helpers that wrap each request in an IpcMsg, serialize it to JSON and send it to the
/// "quadavan.ServiceDistribution" target; the third argument selects the routing value per service
/// kind.
/// </summary>
public class ServiceDistributionClient : CommonServiceClient
{
    /// <summary>
    /// This is the capacity RegisterPanelServiceAsync sends when the caller gives none.
    /// </summary>
    public const int DefaultControllerCapacity = 1000;
    public static Task<string> GetUnAllocatedControllers(string queueName)
    {
        var data = new IpcMsg<string>(MessageID.gid_MsgReqUnallocatedControllers) { Body = queueName };
        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "quadavan.default");
    }
    public static Task<string> KeepAliveAsync(string queueName)
    {
        var data = new IpcMsg<string>(MessageID.gid_MsgReqKeepAlive) { Body = queueName };
        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "quadavan.default");
    }

    /// <summary>
    /// NextAvailable is passed through in the body, and the reply comes back as raw text for the
    /// caller to parse.
    /// </summary>
    public static Task<string> GetPanelRegisteredInfoAsync(int id, bool nextAvailable = false)
    {
        var data = new IpcMsg<ServiceGetRegisterInfoMsg>(MessageID.gid_MsgReqGetRegisterInfo)
        {
            Body = new ServiceGetRegisterInfoMsg()
            {
                Id = id,
                NextAvailable = nextAvailable
            }
        };
        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "PanelService");
    }

    public static Task<string> RegisterPanelConnectionAsync(string pathKey, string queueName)
    {
        var data = new IpcMsg<ServiceRegisterPanelMsg>(MessageID.gid_MsgReqRegisterPanel)
        {
            Body = new ServiceRegisterPanelMsg()
            {
                PathSignature = pathKey,
                QueueName = queueName
            }
        };
        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "PanelService");
    }

    public static Task<string> RegisterPanelServiceAsync(int capacity = DefaultControllerCapacity)
    {
        // The body carries only the capacity, which defaults to DefaultControllerCapacity.
        var data = new IpcMsg<ServiceRegisterServerMsg>(MessageID.gid_MsgReqGetPanelServiceInfo)
        {
            Body = new ServiceRegisterServerMsg()
            {
                Capacity = capacity,
            }
        };

        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "PanelService");
    }

    public static Task<string> RegisterEventServiceAsync()
    {
        // No Capacity is set on this body.
        var data = new IpcMsg<ServiceRegisterServerMsg>(MessageID.gid_MsgReqGetEventServiceInfo)
        {
            Body = new ServiceRegisterServerMsg()
            {
            }
        };

        return SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "EventService");
    }

    /// <summary>
    /// Deregistration is published rather than sent as a request, so no reply text comes back; the
    /// bool comes from PublishMessageAsync.
    /// </summary>
    public static Task<bool> DeregisterPanelConnectionAsync(string pathKey)
    {
        var data = new IpcMsg<ServiceRegisterPanelMsg>(MessageID.gid_MsgReqDeregisterPanel)
        {
            Body = new ServiceRegisterPanelMsg()
            {
                PathSignature = pathKey
            }
        };
        return PublishMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "PanelService");
    }

    /// <summary>
    /// Used in UMSE to notify the service distribution to update panel to renew license
    /// </summary>
    /// <param name="tenantId"></param>
    /// <returns></returns>
    public static Task<bool> UpdateTenantLicense(int tenantId)
    {

        var data = new IpcMsg<ServiceUpdateLicenseMsg>(MessageID.gid_MsgReqUpdateTenantLicense)
        {
            Body = new ServiceUpdateLicenseMsg { TenantId = tenantId }
        };
        return PublishMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "quadavan.default");
    }

    public static Task<bool> UpdateLordaVoLicense()
    {
        // No body is assigned, so only the MessageID identifies the request.
        var data = new IpcMsg<object>(MessageID.gid_MsgReqGetLordaVoLicense);
        return PublishMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "quadavan.default");
    }

    public static async Task<LicenceInfoDto?> GetLordaVoLicense()
    {
        var data = new IpcMsg<object>(MessageID.gid_MsgReqGetLordaVoLicenseInfo);
        var result = await SendRequestMessageAsync("quadavan.ServiceDistribution", JsonSerializer.Serialize(data), "quadavan.default");
        // An empty reply or the literal text "NotLicensed" yields null. Any other reply is
        // deserialized as LicenceInfoDto, which throws JsonException when the text is not valid
        // JSON.
        return !string.IsNullOrEmpty(result) && result != "NotLicensed" ?
            JsonSerializer.Deserialize<LicenceInfoDto>(result) : null;
    }
}
