/*
 * Projects a User into the UserLoginInfoDto, taking Id, Name, Surname, UserName, EmailAddress and
 * ProfilePictureId. The public MapperBase overrides forward to private MapInternal methods whose
 * bodies Mapperly generates from the matching attribute lists.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Sessions.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToUserLoginInfoDtoMapper : MapperBase<User, UserLoginInfoDto>
    {
        /// <summary>
        /// Creates a new dto for each call, so callers can hand the result on without affecting the
        /// entity.
        /// </summary>
        public override UserLoginInfoDto Map(User source)
        {
            return MapInternal(source);
        }

        /// <summary>
        /// Fills a dto the caller already holds. Members outside the six mapped ones keep their
        /// prior values.
        /// </summary>
        public override void Map(User source, UserLoginInfoDto destination)
        {
            MapInternal(source, destination);
        }

        [MapProperty(nameof(User.Id),
            nameof(UserLoginInfoDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(UserLoginInfoDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserLoginInfoDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(UserLoginInfoDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserLoginInfoDto.EmailAddress))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(UserLoginInfoDto.ProfilePictureId))]
        private partial UserLoginInfoDto MapInternal(User source);

        /// <summary>
        /// Must list the same six members as the creating overload so that both paths give the same
        /// result.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(UserLoginInfoDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(UserLoginInfoDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserLoginInfoDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(UserLoginInfoDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserLoginInfoDto.EmailAddress))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(UserLoginInfoDto.ProfilePictureId))]
        private partial void MapInternal(User source, UserLoginInfoDto destination);
    }
}
