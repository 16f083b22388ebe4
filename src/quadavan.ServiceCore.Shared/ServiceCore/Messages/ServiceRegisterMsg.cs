/*
 * Service registration messages: panel path and queue, a register-info lookup by id, a license
 * update per tenant, server capacity, and the reply with server id and queue.
 */
namespace quadavan.ServiceCore.Messages;
public class ServiceRegisterPanelMsg
{
    public string PathSignature { get; set; }

    public string QueueName { get; set; }
}

public class ServiceGetRegisterInfoMsg
{
    public int Id { get; set; }
    public bool NextAvailable { get; set; }

}
public class ServiceUpdateLicenseMsg
{
    public int TenantId { get; set; }
}

public class ServiceRegisterServerMsg
{
    public int Capacity { get; set; }
}

public class ServiceRegisterResponseMsg
{
    public int ServerId { get; set; }
    public string QueueName { get; set; }
}
