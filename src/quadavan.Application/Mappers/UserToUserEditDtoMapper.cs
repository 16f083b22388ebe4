/*
 * Reads a User into a UserEditDto, the reverse direction of UserEditDtoToUserMapper. The public
 * overrides forward to private MapInternal methods that Mapperly generates. The same twelve
 * members appear in both attribute lists, covering Id, the login and contact fields, names,
 * AuthenticationSource, and the lockout, two-factor, active, reserved-seat and password-change
 * flags.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Authorization.Users.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToUserEditDtoMapper : MapperBase<User, UserEditDto>
    {
        /// <summary>
        /// Returns a new dto filled from the entity, for example to prefill an edit form.
        /// </summary>
        public override UserEditDto Map(User source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Writes onto a dto the caller supplies. Dto members with no same-named User member keep
        /// whatever they held before the call.
        /// </summary>
        public override void Map(User source, UserEditDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Each of these pairs mirrors a pair in UserEditDtoToUserMapper. Adding a member here
        /// without adding it there lets the value reach the dto but not come back onto the User.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(UserEditDto.Id))]
        [MapProperty(nameof(User.ShouldChangePasswordOnNextLogin),
            nameof(UserEditDto.ShouldChangePasswordOnNextLogin))]
        [MapProperty(nameof(User.UseReservedSeat),
            nameof(UserEditDto.UseReservedSeat))]
        [MapProperty(nameof(User.AuthenticationSource),
            nameof(UserEditDto.AuthenticationSource))]
        [MapProperty(nameof(User.UserName),
            nameof(UserEditDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserEditDto.EmailAddress))]
        [MapProperty(nameof(User.Name),
            nameof(UserEditDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserEditDto.Surname))]
        [MapProperty(nameof(User.IsLockoutEnabled),
            nameof(UserEditDto.IsLockoutEnabled))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(UserEditDto.PhoneNumber))]
        [MapProperty(nameof(User.IsTwoFactorEnabled),
            nameof(UserEditDto.IsTwoFactorEnabled))]
        [MapProperty(nameof(User.IsActive),
            nameof(UserEditDto.IsActive))]
        private partial UserEditDto MapInternal(User source);

        /// <summary>
        /// Lists the same twelve members as the creating overload. Both lists must change together
        /// to keep the two paths identical.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(UserEditDto.Id))]
        [MapProperty(nameof(User.ShouldChangePasswordOnNextLogin),
            nameof(UserEditDto.ShouldChangePasswordOnNextLogin))]
        [MapProperty(nameof(User.UseReservedSeat),
            nameof(UserEditDto.UseReservedSeat))]
        [MapProperty(nameof(User.AuthenticationSource),
            nameof(UserEditDto.AuthenticationSource))]
        [MapProperty(nameof(User.UserName),
            nameof(UserEditDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserEditDto.EmailAddress))]
        [MapProperty(nameof(User.Name),
            nameof(UserEditDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserEditDto.Surname))]
        [MapProperty(nameof(User.IsLockoutEnabled),
            nameof(UserEditDto.IsLockoutEnabled))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(UserEditDto.PhoneNumber))]
        [MapProperty(nameof(User.IsTwoFactorEnabled),
            nameof(UserEditDto.IsTwoFactorEnabled))]
        [MapProperty(nameof(User.IsActive),
            nameof(UserEditDto.IsActive))]
        private partial void MapInternal(User source, UserEditDto destination);
    }
}
