/*
 * Reduces a User to a ChatUserDto that carries Id, TenantId, ProfilePictureId and UserName.
 * Mapperly generates the bodies of both partial overrides directly.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Chat.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToChatUserDtoMapper : MapperBase<User, ChatUserDto>
    {
        [MapProperty(nameof(User.Id),
            nameof(ChatUserDto.Id))]
        [MapProperty(nameof(User.TenantId),
            nameof(ChatUserDto.TenantId))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(ChatUserDto.ProfilePictureId))]
        [MapProperty(nameof(User.UserName),
            nameof(ChatUserDto.UserName))]
        public override partial ChatUserDto Map(User source);

        /// <summary>
        /// Fills an existing ChatUserDto instead of creating a new one. Its attribute list must
        /// stay identical to the one above so that both paths produce the same fields.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(ChatUserDto.Id))]
        [MapProperty(nameof(User.TenantId),
            nameof(ChatUserDto.TenantId))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(ChatUserDto.ProfilePictureId))]
        [MapProperty(nameof(User.UserName),
            nameof(ChatUserDto.UserName))]
        public override partial void Map(User source, ChatUserDto destination);
    }
}
