/*
 * Pairs a task key with a command about that in-progress task.
 */
namespace quadavan.ServiceCore.Messages;
public class InProgressMsg
{
    public string KeyTask { get; set; }

    public InProgressCommand Command { get; set; }
}
