/*
 * Shape of the connect request carrying an API key.
 */
namespace ScpEngine.Messages;

internal class ConnectMsg
{
    public string ApiKey { get; set; }
}
