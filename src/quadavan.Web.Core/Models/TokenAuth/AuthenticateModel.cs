/*
 * Request body of both sign-in actions; model validation rejects a missing field or a name longer
 * than the maximum email length.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Authorization.Users;

namespace quadavan.Web.Models.TokenAuth
{
    public class AuthenticateModel
    {
        [Required]
        [MaxLength(AbpUserBase.MaxEmailAddressLength)]
        public string UserNameOrEmailAddress { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
