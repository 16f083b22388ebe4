/*
 * Makes sure a tenant with the tenancy name "Default" exists, creating it at most once per
 * database. A new tenant is linked to the default edition when that edition is found.
 */
using System.Linq;
using Abp.Application.Editions;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Editions;
using quadavan.MultiTenancy;

namespace quadavan.Migrations.Seed.Tenants;

public class DefaultTenantBuilder
{
    private readonly quadavanDbContext _context;

    public DefaultTenantBuilder(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        CreateDefaultTenant();
    }

    private void CreateDefaultTenant()
    {
        // Default tenant

        var defaultTenant = _context.Tenants.IgnoreQueryFilters().FirstOrDefault(t => t.TenancyName == "Default");
        // The lookup ignores global query filters, so a soft-deleted or otherwise filtered tenant
        // named Default still counts, and a rerun adds no second one.
        if (defaultTenant == null)
        {
            defaultTenant = new Tenant("Default", "Default");

            var defaultEdition = _context.Editions.IgnoreQueryFilters().FirstOrDefault(e => e.Name == EditionManager.DefaultEditionName);
            // If the default edition is missing, the tenant is created with no edition.
            if (defaultEdition != null)
            {
                defaultTenant.EditionId = defaultEdition.Id;
            }

            _context.Tenants.Add(defaultTenant);
            // Saves right away, so the new tenant gets its database-assigned Id before the next
            // seed step runs.
            _context.SaveChanges();
        }
    }
}
