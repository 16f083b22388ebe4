// Stand-in for the Abp.ZeroCore package (not served here): turning failed IdentityResults into user-facing errors.
using System.Linq;
using Abp.Localization;
using Abp.UI;
using Abp.Zero;
using Microsoft.AspNetCore.Identity;

namespace Abp.IdentityFramework
{
    public static class IdentityResultExtensions
    {
        /// <summary>Throws a UserFriendlyException carrying the errors of a failed result.</summary>
        public static void CheckErrors(this IdentityResult identityResult)
        {
            if (!identityResult.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", identityResult.Errors.Select(e => e.Description)));
            }
        }

        /// <summary>
        /// As CheckErrors(); each error's description is looked up (by its code) in the "AbpZero" localization source
        /// when the application defines one, and given as is otherwise.
        /// </summary>
        public static void CheckErrors(this IdentityResult identityResult, ILocalizationManager localizationManager)
        {
            if (identityResult.Succeeded)
            {
                return;
            }

            var source = localizationManager.GetAllSources().FirstOrDefault(s => s.Name == AbpZeroConsts.LocalizationSourceName);
            var messages = identityResult.Errors.Select(e =>
                source?.GetStringOrNull("Identity." + e.Code, false) ?? e.Description);
            throw new UserFriendlyException(string.Join(" ", messages));
        }
    }
}

namespace Abp.Zero
{
    public static class AbpZeroConsts
    {
        public const string LocalizationSourceName = "AbpZero";
    }
}
