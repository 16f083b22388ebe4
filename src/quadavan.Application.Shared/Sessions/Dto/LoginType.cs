/*
 * Login kinds: Local is 0 and therefore the default, External is 1.
 */
namespace quadavan.Sessions.Dto
{
    public enum LoginType
    {
        Local,
        External
    }
}
