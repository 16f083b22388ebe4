using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.Mapperly;
using Abp.MultiTenancy;
using Abp.Notifications;
using quadavan.Authorization;
using quadavan.MultiTenancy;
using quadavan.MultiTenancy.HostDashboard.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.MultiTenancy.Tenant" /> to <see cref="T:quadavan.MultiTenancy.HostDashboard.Dto.RecentTenant" />.
    /// </summary>
    public class TenantToRecentTenantMapper : MapperBase<Tenant, RecentTenant>
    {
        /// <summary>
        /// Map <see cref="Tenant" /> to a new <see cref="T:quadavan.MultiTenancy.HostDashboard.Dto.RecentTenant" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.MultiTenancy.HostDashboard.Dto.RecentTenant" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override RecentTenant Map(Tenant source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new RecentTenant
            {
                Id = source.Id,
                Name = source.Name,
                CreationTime = source.CreationTime
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.MultiTenancy.HostDashboard.Dto.RecentTenant" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.MultiTenancy.HostDashboard.Dto.RecentTenant" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Tenant source, RecentTenant destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.Name = source.Name;
            destination.CreationTime = source.CreationTime;
        }
    }
}
