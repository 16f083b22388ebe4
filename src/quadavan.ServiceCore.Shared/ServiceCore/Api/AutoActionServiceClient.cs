using System.Text.Json;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;

namespace quadavan.ServiceCore.Api;
/// <summary>
/// Auto Action Service Request to other UMS+
/// </summary>
public class AutoActionServiceClient : CommonServiceClient
{
    /// <summary>
    /// Fanout
    /// </summary>
    protected static async Task<bool> PublishFanoutMessageAsync(string routingKey, string msg)
    {
        // Fanout delivers a copy to every queue bound to the exchange, so each listening service
        // receives the event.
        var r = await RmqIpcPublisher.GetInstanceAsync(routingKey, "fanout");
        // Returns false without publishing when no publisher instance is available.
        return r != null&& await r.PublishMessageAsync(msg);
    }

    /// <summary>
    /// Let rule engine knows that an event is logged in EventReport or Alarm
    /// </summary>
    /// <param name="eventInfo"></param>
    /// <returns></returns>
    public static Task<bool> NotifiyEventLogged(EventCosInfo eventInfo
        )
    {
        var msg = new IpcMsg<EventCosInfo>(MsgIpcType.E_NotifyNewEvent)
        {
            Body = eventInfo
        };

        // No reply is awaited. The result only reports whether publishing succeeded.
        return PublishFanoutMessageAsync("notification.event",
            JsonSerializer.Serialize(msg));
    }

}
