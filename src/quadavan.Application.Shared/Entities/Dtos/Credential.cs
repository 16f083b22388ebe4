using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Status and CredentialGroupId are value types, so an omitted field arrives as 0 or the first
    /// enum member, never null.
    /// </summary>
    public interface ICredentialDto
    {
        public string Name { get; set; }

        public int CredentialGroupId { get; set; }

        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// Only the flags are nullable; UserCredType always carries a value.
    /// </summary>
    public interface IUpdateCredentialDto : ICredentialDto
    {
        public UserCredentialType UserCredType { get; set; }

        /* no constructor so these are all set to nullable - allows saving of single flags to database without effecting the others */
        public bool? CardOnly { get; set; }

        public bool? LongAccess { get; set; }

        public bool? Trace { get; set; }

        public bool? Privileged { get; set; }

        public bool? HSU { get; set; }

        public bool? Default { get; set; }
    }
}
