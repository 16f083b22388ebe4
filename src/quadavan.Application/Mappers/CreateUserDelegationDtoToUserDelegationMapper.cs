/*
 * Turns a CreateUserDelegationDto into a UserDelegation entity, either as a new object or by
 * writing onto an existing one. The two public Map overrides that MapperBase requires only forward
 * to private MapInternal partial methods. Mapperly generates the bodies of those methods at build
 * time from their MapProperty attributes and its matching of members by name.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users.Delegation.Dto;
using quadavan.Authorization.Delegation;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CreateUserDelegationDtoToUserDelegationMapper : MapperBase<CreateUserDelegationDto, UserDelegation>
    {
        public override UserDelegation Map(CreateUserDelegationDto source)
        {
            return MapInternal(source);
        }

        public override void Map(CreateUserDelegationDto source, UserDelegation destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// TargetUserId, StartTime and EndTime are named explicitly. Any other members that share a
        /// name on both types are still copied by Mapperly's default name matching.
        /// </summary>
        [MapProperty(nameof(CreateUserDelegationDto.TargetUserId),
            nameof(UserDelegation.TargetUserId))]
        [MapProperty(nameof(CreateUserDelegationDto.StartTime),
            nameof(UserDelegation.StartTime))]
        [MapProperty(nameof(CreateUserDelegationDto.EndTime),
            nameof(UserDelegation.EndTime))]
        private partial UserDelegation MapInternal(CreateUserDelegationDto source);

        /// <summary>
        /// Writes onto a UserDelegation the caller already holds, so destination members with no
        /// same-named dto member keep their values.
        /// </summary>
        [MapProperty(nameof(CreateUserDelegationDto.TargetUserId),
            nameof(UserDelegation.TargetUserId))]
        [MapProperty(nameof(CreateUserDelegationDto.StartTime),
            nameof(UserDelegation.StartTime))]
        [MapProperty(nameof(CreateUserDelegationDto.EndTime),
            nameof(UserDelegation.EndTime))]
        private partial void MapInternal(CreateUserDelegationDto source, UserDelegation destination);
    }
}
