namespace quadavan.ServiceCore.Shared;

public class ErrorCodeHelper
{
    public static bool CheckErrorCodeAndContinue(ErrorCode erc)
    {
        return erc == ErrorCode.Completed || erc == ErrorCode.CommandNotSupported;
    }
}
