using System;

namespace quadavan.Authorization.Users.Delegation.Dto
{
    /// <summary>
    /// A delegation of the current user's account to another user for a time span (CreateUserDelegationDtoToUserDelegationMapper).
    /// </summary>
    public class CreateUserDelegationDto
    {
        public long TargetUserId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
