/*
 * Two operations, Register at 0 and Unregister at 1.
 */
namespace quadavan.ServiceCore.Messages;

public enum InProgressCommand
{
    Register,
    Unregister
}
