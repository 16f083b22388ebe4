/*
 * Builds an OrganizationUnitUserListDto from a User, taking Id, Name, Surname, UserName,
 * EmailAddress and ProfilePictureId. Both MapperBase overrides are partial, so Mapperly emits
 * their bodies straight from the attributes without a forwarding step.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Organizations.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToOrganizationUnitUserListDtoMapper : MapperBase<User, OrganizationUnitUserListDto>
    {
        /// <summary>
        /// Returns a new dto on each call, so mapping every User in a list gives one independent
        /// row per user.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(OrganizationUnitUserListDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(OrganizationUnitUserListDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(OrganizationUnitUserListDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(OrganizationUnitUserListDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(OrganizationUnitUserListDto.EmailAddress))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(OrganizationUnitUserListDto.ProfilePictureId))]
        public override partial OrganizationUnitUserListDto Map(User source);

        /// <summary>
        /// Fills a dto that the caller supplies. Its six attributes must stay in step with the
        /// creating overload above.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(OrganizationUnitUserListDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(OrganizationUnitUserListDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(OrganizationUnitUserListDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(OrganizationUnitUserListDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(OrganizationUnitUserListDto.EmailAddress))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(OrganizationUnitUserListDto.ProfilePictureId))]
        public override partial void Map(User source, OrganizationUnitUserListDto destination);
    }
}
