using Abp.UI;

namespace quadavan.Entities
{
    public static class ResultExtensions
    {
        /// <summary>
        /// A looked-up id or number of 0 or less means nothing was found: the message is raised as a
        /// user-facing error. Otherwise the value is returned as it is.
        /// </summary>
        public static int VerifyResult(this int value, string message)
        {
            if (value <= 0)
            {
                throw new UserFriendlyException(message);
            }
            return value;
        }
    }
}
