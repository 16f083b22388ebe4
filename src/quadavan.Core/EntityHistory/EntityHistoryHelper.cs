using System;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan.EntityHistory
{
    public static class EntityHistoryHelper
    {
        /// <summary>
        /// The entity types whose changes ABP's entity history records.
        /// </summary>
        public static readonly Type[] TrackedTypes =
        {
            typeof(Role),
            typeof(Tenant),
            typeof(User)
        };
    }
}
