/*
 * Parity setting; None (0) is the default, then Odd and Even.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum ParityType
    {
        None = 0,
        Odd = 1,
        Even = 2
    }
}
