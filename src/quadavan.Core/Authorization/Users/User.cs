using System;
using Abp.Authorization.Users;

namespace quadavan.Authorization.Users
{
    /// <summary>
    /// An operator of the system (AbpUsers).
    /// </summary>
    public class User : AbpUser<User>
    {
        /// <summary>Password of the admin user that the tenant seed creates.</summary>
        public const string DefaultPassword = "123qwe";

        public virtual Guid? ProfilePictureId { get; set; }

        /// <summary>
        /// The user takes one of the reserved seats of the licence.
        /// </summary>
        public virtual bool UseReservedSeat { get; set; }

        /// <summary>
        /// The operator's session template (TemplateType: 1 department, 2 UAG) and its key, the fallbacks of the card holder import.
        /// </summary>
        public virtual int TemplateTypeId { get; set; }

        public virtual int TemplateKeyId { get; set; }
    }
}
