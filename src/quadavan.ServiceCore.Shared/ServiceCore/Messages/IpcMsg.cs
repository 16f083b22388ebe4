/*
 * Wraps any body type in a header that holds the message type, error code and result text, and
 * both constructors set no error.
 */
namespace quadavan.ServiceCore.Messages;
public class MsgHeader
{
    public int MessageType { get; set; }

    public int ReturnError { get; set; }

    public string Result { get; set; }
}

public class IpcMsg<TBody>
{
    public IpcMsg()
    {
        Header = new MsgHeader() { MessageType = 0, ReturnError = 0 };

    }


    /// <summary>
    /// For example, new IpcMsg&lt;CommsMsg&gt;(5) sets MessageType 5, and Body keeps its default
    /// until assigned.
    /// </summary>
    public IpcMsg(int msgType)
    {
        Header = new MsgHeader() { MessageType = msgType, ReturnError = 0 };
    }
    public MsgHeader Header { get; set; }
    public TBody Body { get; set; }
}
