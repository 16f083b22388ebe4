/*
 * Treats NoError and CommandNotSupported as results that allow processing to continue; any other
 * code returns false.
 */
namespace quadavan.ServiceCore.Shared;

public static class ErrorCodeHelper
{
    public static bool CheckErrorCodeAndContinue(this ErrorCode erc)
    {
        return erc == ErrorCode.NoError || erc == ErrorCode.CommandNotSupported;
    }
}
