/*
 * Reads the editable profile fields of a User into a CurrentUserProfileEditDto. The public
 * MapperBase overrides forward to private MapInternal methods, which Mapperly generates. Their
 * attribute lists name six members: Name, Surname, UserName, EmailAddress, PhoneNumber and
 * IsPhoneNumberConfirmed.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Authorization.Users.Profile.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToCurrentUserProfileEditDtoMapper : MapperBase<User, CurrentUserProfileEditDto>
    {
        public override CurrentUserProfileEditDto Map(User source)
        {
            return MapInternal(source);
        }

        public override void Map(User source, CurrentUserProfileEditDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// IsPhoneNumberConfirmed is copied along with PhoneNumber, so the dto carries the entity's
        /// confirmation state next to the number.
        /// </summary>
        [MapProperty(nameof(User.Name),
            nameof(CurrentUserProfileEditDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(CurrentUserProfileEditDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(CurrentUserProfileEditDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(CurrentUserProfileEditDto.EmailAddress))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(CurrentUserProfileEditDto.PhoneNumber))]
        [MapProperty(nameof(User.IsPhoneNumberConfirmed),
            nameof(CurrentUserProfileEditDto.IsPhoneNumberConfirmed))]
        private partial CurrentUserProfileEditDto MapInternal(User source);

        /// <summary>
        /// Overwrites the six listed members on an existing dto. Members of the dto that have no
        /// same-named User member are left as they were.
        /// </summary>
        [MapProperty(nameof(User.Name),
            nameof(CurrentUserProfileEditDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(CurrentUserProfileEditDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(CurrentUserProfileEditDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(CurrentUserProfileEditDto.EmailAddress))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(CurrentUserProfileEditDto.PhoneNumber))]
        [MapProperty(nameof(User.IsPhoneNumberConfirmed),
            nameof(CurrentUserProfileEditDto.IsPhoneNumberConfirmed))]
        private partial void MapInternal(User source, CurrentUserProfileEditDto destination);
    }
}
