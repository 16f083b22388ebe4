namespace quadavan.ServiceCore.Shared;

public class ErrorCodeHelper
{
    public static bool CheckErrorCodeAndContinue(ErrorCode erc)
    {
        return erc == ErrorCode.NoError || erc == ErrorCode.CommandNotSupported;
    }
}
