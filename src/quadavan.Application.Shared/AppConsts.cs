/*
 * Application-wide constants: paging limits, token lifetimes, the key and claim names used around
 * tokens, and the set of theme identifiers.
 */
using System;

namespace quadavan
{
    public class AppConsts
    {
        /// <summary>
        /// These are const, so their values are compiled into every referencing assembly, and those
        /// assemblies must be rebuilt after a change.
        /// </summary>
        public const int DefaultPageSize = 10;
        public const int MaxPageSize = 1000;
        public const string DefaultPassPhrase = "<DEFAULT_PASS_PHRASE>";
        /// <summary>
        /// Unlike the const members, these are mutable static fields, so any code can reassign them
        /// at runtime and every later reader sees the new value.
        /// </summary>
        public static string UserIdentifier = "user_identifier";
        /// <summary>
        /// One day for access tokens, and 365 days for refresh and two-factor remember tokens.
        /// </summary>
        public static TimeSpan AccessTokenExpiration = TimeSpan.FromDays(1);
        public static TimeSpan RefreshTokenExpiration = TimeSpan.FromDays(365);
        public static TimeSpan TwoFactorRememberClientTokenExpiration = TimeSpan.FromDays(365);

        public const string TokenValidityKey = "token_validity_key";
        public const string RefreshTokenValidityKey = "refresh_token_validity_key";
        public const string SecurityStampKey = "AspNet.Identity.SecurityStamp";
        public const string TokenType = "token_type";

        public const string ThemeDefault = "default";
        public const string Theme2 = "theme2";
        public const string Theme3 = "theme3";
        public const string Theme4 = "theme4";
        public const string Theme5 = "theme5";
        public const string Theme6 = "theme6";
        public const string Theme7 = "theme7";
        public const string Theme8 = "theme8";
        public const string Theme9 = "theme9";
        public const string Theme10 = "theme10";
        public const string Theme11 = "theme11";
        public const string Theme12 = "theme12";
        public const string Theme13 = "theme13";
    }
}
