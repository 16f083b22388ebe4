/*
 * Applies the fields of a UserEditDto to a User entity. Both public overrides forward to private
 * MapInternal methods that Mapperly generates. The two attribute lists name the same twelve
 * members: Id, UserName, EmailAddress, Name, Surname, PhoneNumber, AuthenticationSource, and the
 * flags for lockout, two-factor, active state, reserved seat and forced password change.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Authorization.Users.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserEditDtoToUserMapper : MapperBase<UserEditDto, User>
    {
        public override User Map(UserEditDto source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Changes destination in place. A User that is already loaded keeps its values for every
        /// member the dto has no same-named member for.
        /// </summary>
        public override void Map(UserEditDto source, User destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Id is among the mapped members, so the created User takes whatever Id the dto holds,
        /// including a default value if the dto leaves it unset.
        /// </summary>
        [MapProperty(nameof(UserEditDto.Id),
            nameof(User.Id))]
        [MapProperty(nameof(UserEditDto.ShouldChangePasswordOnNextLogin),
            nameof(User.ShouldChangePasswordOnNextLogin))]
        [MapProperty(nameof(UserEditDto.UseReservedSeat),
            nameof(User.UseReservedSeat))]
        [MapProperty(nameof(UserEditDto.AuthenticationSource),
            nameof(User.AuthenticationSource))]
        [MapProperty(nameof(UserEditDto.UserName),
            nameof(User.UserName))]
        [MapProperty(nameof(UserEditDto.EmailAddress),
            nameof(User.EmailAddress))]
        [MapProperty(nameof(UserEditDto.Name),
            nameof(User.Name))]
        [MapProperty(nameof(UserEditDto.Surname),
            nameof(User.Surname))]
        [MapProperty(nameof(UserEditDto.IsLockoutEnabled),
            nameof(User.IsLockoutEnabled))]
        [MapProperty(nameof(UserEditDto.PhoneNumber),
            nameof(User.PhoneNumber))]
        [MapProperty(nameof(UserEditDto.IsTwoFactorEnabled),
            nameof(User.IsTwoFactorEnabled))]
        [MapProperty(nameof(UserEditDto.IsActive),
            nameof(User.IsActive))]
        private partial User MapInternal(UserEditDto source);

        /// <summary>
        /// Maps the same twelve members as the creating overload. Because Id is copied too, a dto
        /// whose Id differs from the loaded user overwrites that user's Id.
        /// </summary>
        [MapProperty(nameof(UserEditDto.Id),
            nameof(User.Id))]
        [MapProperty(nameof(UserEditDto.ShouldChangePasswordOnNextLogin),
            nameof(User.ShouldChangePasswordOnNextLogin))]
        [MapProperty(nameof(UserEditDto.UseReservedSeat),
            nameof(User.UseReservedSeat))]
        [MapProperty(nameof(UserEditDto.AuthenticationSource),
            nameof(User.AuthenticationSource))]
        [MapProperty(nameof(UserEditDto.UserName),
            nameof(User.UserName))]
        [MapProperty(nameof(UserEditDto.EmailAddress),
            nameof(User.EmailAddress))]
        [MapProperty(nameof(UserEditDto.Name),
            nameof(User.Name))]
        [MapProperty(nameof(UserEditDto.Surname),
            nameof(User.Surname))]
        [MapProperty(nameof(UserEditDto.IsLockoutEnabled),
            nameof(User.IsLockoutEnabled))]
        [MapProperty(nameof(UserEditDto.PhoneNumber),
            nameof(User.PhoneNumber))]
        [MapProperty(nameof(UserEditDto.IsTwoFactorEnabled),
            nameof(User.IsTwoFactorEnabled))]
        [MapProperty(nameof(UserEditDto.IsActive),
            nameof(User.IsActive))]
        private partial void MapInternal(UserEditDto source, User destination);
    }
}
