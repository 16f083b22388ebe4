/*
 * Mapping targets numbered by position: Cardholder 0, UAG 1.
 */
namespace quadavan.ServiceCommon
{
    public enum MELLALIOMapType
    {
        Cardholder,
        UAG
    }
}
