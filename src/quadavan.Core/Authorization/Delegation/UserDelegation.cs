using System;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Authorization.Delegation
{
    /// <summary>
    /// A delegation of a user's account to another user (TargetUserId) for the StartTime to EndTime window
    /// (CreateUserDelegationDtoToUserDelegationMapper fills it from CreateUserDelegationDto).
    /// </summary>
    public class UserDelegation : FullAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long SourceUserId { get; set; }

        public long TargetUserId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
