/*
 * Contract for checking a captcha response string; the returned Task carries no result value.
 */
using System.Threading.Tasks;

namespace quadavan.Security.Recaptcha;

public interface IRecaptchaValidator
{
    Task ValidateAsync(string captchaResponse);
}
