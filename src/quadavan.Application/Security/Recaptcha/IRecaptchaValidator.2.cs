/*
 * Declares an asynchronous check of a captcha response string that gives back no result value.
 */
using System.Threading.Tasks;

namespace quadavan.Security.Recaptcha
{
    public interface IRecaptchaValidator
    {
        Task ValidateAsync(string captchaResponse);
    }
}
