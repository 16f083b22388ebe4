/*
 * Fixed names of built-in roles, kept apart for the host and for tenants.
 */
namespace quadavan.Authorization.Roles
{
    public static class StaticRoleNames
    {
        public static class Host
        {
            public const string Admin = "Admin";
        }

        public static class Tenants
        {
            /// <summary>
            /// Same string as Host.Admin.
            /// </summary>
            public const string Admin = "Admin";

            public const string User = "User";
        }
    }
}
