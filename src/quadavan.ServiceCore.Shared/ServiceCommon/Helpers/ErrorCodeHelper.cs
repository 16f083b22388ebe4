namespace quadavan.ServiceCommon.Helpers {
    public class ErrorCodeHelper {
        /// <summary>
        /// return true if caller can continue without exception
        /// </summary>
        /// <param name="erc"></param>
        /// <returns></returns>
        public static bool CheckErrorCodeAndContinue(ErrorCode erc) {
            // CommandNotSupported counts as success here, so callers carry on without throwing.
            return erc == ErrorCode.OK || erc == ErrorCode.CommandNotSupported;
        }
    }
}
