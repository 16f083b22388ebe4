/*
 * Plain data holder with no logic of its own. Its six public properties are what the mappers named
 * in its summary copy.
 */
namespace quadavan.Authorization.Users.Profile.Dto
{
    /// <summary>
    /// The signed-in user's own profile (UserToCurrentUserProfileEditDtoMapper, UserAuditHelper).
    /// </summary>
    public class CurrentUserProfileEditDto
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public bool IsPhoneNumberConfirmed { get; set; }
    }
}
