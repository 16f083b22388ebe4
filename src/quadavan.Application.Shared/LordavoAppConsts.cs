/*
 * Constants for claim and identifier names, profile picture size limits, external API token
 * lifetimes, and date-time format strings.
 */
using System;

namespace quadavan
{
    public class LordavoAppConsts
    {
        public const string UserIdClaimTypeName = "LordaVoUId";
        public const string GuidIdentifier = "_g1362";
        public const string GuidCookieIdentifier = "_u2631";

        public const int ResizedMaxProfilePictureBytesUserFriendlyValue = 1024;
        public const int MaxProfilePictureBytesUserFriendlyValue = 5;

        /// <summary>
        /// Mutable static fields, not const: one day for access tokens and 365 days for refresh
        /// tokens.
        /// </summary>
        public static TimeSpan ExternalApiAccessTokenExpiration = TimeSpan.FromDays(1);
        public static TimeSpan ExternalApiRefreshTokenExpiration = TimeSpan.FromDays(365);

        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string DateOnlyFormat = "dd/MM/yyyy";
        /// <summary>
        /// AuDateTimeFormat uses a 12-hour clock with an AM/PM designator, while
        /// AuShortDateTimeFormat uses a 24-hour clock.
        /// </summary>
        public const string AuDateTimeFormat = "dd/MM/yyyy h:mm:ss tt";
        public const string AuShortDateTimeFormat = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// In .NET custom formats, T and Z are emitted as literal characters. Formatting does not
        /// convert the time, so callers must pass a UTC value for the Z to hold.
        /// </summary>
        public const string DateTimeApiFormat = "yyyy-MM-ddTHH:mm:ssZ";

    }
}
