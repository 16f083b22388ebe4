// Stand-in for the Abp.ZeroCore.OpenIddict.EntityFrameworkCore package (not served here): the OpenIddict entities (tables OpenIddictApplications, OpenIddictAuthorizations, OpenIddictScopes, OpenIddictTokens).
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Microsoft.EntityFrameworkCore;

namespace Abp.OpenIddict.EntityFrameworkCore
{
    /// <summary>What a DbContext holds for the OpenIddict repositories; the application's DbContext implements it.</summary>
    public interface IOpenIddictDbContext
    {
        DbSet<Applications.OpenIddictApplication> Applications { get; }

        DbSet<Authorizations.OpenIddictAuthorization> Authorizations { get; }

        DbSet<Scopes.OpenIddictScope> Scopes { get; }

        DbSet<Tokens.OpenIddictToken> Tokens { get; }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Applications
{
    /// <summary>A client application (JSON-valued lists are kept as text, as OpenIddict stores them).</summary>
    [Table("OpenIddictApplications")]
    public class OpenIddictApplication : FullAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        [StringLength(100)]
        public virtual string ClientId { get; set; }

        public virtual string ClientSecret { get; set; }

        [StringLength(50)]
        public virtual string ClientType { get; set; }

        [StringLength(50)]
        public virtual string ConsentType { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual string Permissions { get; set; }

        public virtual string RedirectUris { get; set; }

        public virtual string PostLogoutRedirectUris { get; set; }

        public virtual string Requirements { get; set; }

        public virtual string Properties { get; set; }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Authorizations
{
    [Table("OpenIddictAuthorizations")]
    public class OpenIddictAuthorization : FullAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual Guid? ApplicationId { get; set; }

        public virtual DateTime? CreationDate { get; set; }

        public virtual string Scopes { get; set; }

        [StringLength(50)]
        public virtual string Status { get; set; }

        [StringLength(400)]
        public virtual string Subject { get; set; }

        [StringLength(50)]
        public virtual string Type { get; set; }

        public virtual string Properties { get; set; }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Scopes
{
    [Table("OpenIddictScopes")]
    public class OpenIddictScope : FullAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        [StringLength(200)]
        public virtual string Name { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual string Description { get; set; }

        public virtual string Resources { get; set; }

        public virtual string Properties { get; set; }
    }
}

namespace Abp.OpenIddict.EntityFrameworkCore.Tokens
{
    [Table("OpenIddictTokens")]
    public class OpenIddictToken : FullAuditedEntity<Guid>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual Guid? ApplicationId { get; set; }

        public virtual Guid? AuthorizationId { get; set; }

        public virtual DateTime? CreationDate { get; set; }

        public virtual DateTime? ExpirationDate { get; set; }

        public virtual DateTime? RedemptionDate { get; set; }

        public virtual string Payload { get; set; }

        [StringLength(100)]
        public virtual string ReferenceId { get; set; }

        [StringLength(50)]
        public virtual string Status { get; set; }

        [StringLength(400)]
        public virtual string Subject { get; set; }

        [StringLength(50)]
        public virtual string Type { get; set; }

        public virtual string Properties { get; set; }
    }
}
