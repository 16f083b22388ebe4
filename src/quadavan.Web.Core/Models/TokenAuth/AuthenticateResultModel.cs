/*
 * Response of both sign-in actions: the signed JWT, its lifetime in seconds and the user's id.
 */
namespace quadavan.Web.Models.TokenAuth
{
    public class AuthenticateResultModel
    {
        public string AccessToken { get; set; }

        public int ExpireInSeconds { get; set; }

        public long UserId { get; set; }
    }
}
