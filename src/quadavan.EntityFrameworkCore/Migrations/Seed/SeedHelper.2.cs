/*
 * Seeds the host database in one unit of work that suppresses any ambient transaction, using the
 * host-side context that WithDbContext resolves. The order is host data, the default tenant, roles
 * and users for tenant 1, then the Ums default tenant, the versioned update chain, and finally
 * default user permissions. Full-access role ids are captured before the update steps and passed
 * to the grant step after them, so permissions added by an update can be granted to those roles.
 */
using System;
using Abp.Dependency;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Migrations.Seed.Host;
using quadavan.Migrations.Seed.Tenants;
using quadavan.Users;

namespace quadavan.Migrations.Seed
{
    public static class SeedHelper
    {
        public static void SeedHostDb(IIocResolver iocResolver)
        {
            WithDbContext<quadavanDbContext>(iocResolver, SeedHostDb);
        }

        public static void SeedHostDb(quadavanDbContext context)
        {
            context.SuppressAutoSetTenantId = true;

            // Host seed
            new InitialHostDbBuilder(context).Create();

            // Default tenant seed (in host database).
            new DefaultTenantBuilder(context).Create();
            // Tenant id 1 is passed as a fixed value; it is not read from the tenant created on
            // the line above.
            new TenantRoleAndUserBuilder(context, 1).Create();

            LordavoSeedHostDb(context);
        }

        private static void WithDbContext<TDbContext>(IIocResolver iocResolver, Action<TDbContext> contextAction)
            where TDbContext : DbContext
        {
            using (var uowManager = iocResolver.ResolveAsDisposable<IUnitOfWorkManager>())
            {
                using (var uow = uowManager.Object.Begin(System.Transactions.TransactionScopeOption.Suppress))
                {
                    // Asks for the host side explicitly, so the seed writes host-level data
                    // whatever tenant is current.
                    var context = uowManager.Object.Current.GetDbContext<TDbContext>(MultiTenancySides.Host);

                    contextAction(context);

                    // Complete is what saves and commits the unit of work; if contextAction
                    // throws, this line is skipped and disposing the unit of work does not commit.
                    uow.Complete();
                }
            }
        }

        private static void LordavoSeedHostDb(quadavanDbContext context)
        {
            var umsDefaultTenantBuilder = new UmsDefaultTenantBuilder(context, 1);
            umsDefaultTenantBuilder.Create();

            // The update chain runs after the Ums default tenant exists and before default user
            // permissions are created.
            UpdateHostDb(context);

            umsDefaultTenantBuilder.CreateDefaultUserPermissions();
        }

        private static void UpdateHostDb(quadavanDbContext context)
        {
            // Taken before any update step runs, so it reflects the roles as they were at the
            // start of this seed run.
            var fullAccessRoleIds = UmsGrantFullAccessRolePermissions.SnapshotFullAccessRoles(context);

            // Each step checks the stored version itself and returns early when already past it,
            // so the steps must stay in ascending version order.
            new UmsUpdate1_2_To_2_2(context).Update();
            new UmsUpdateTo_3_0(context).Update();
            new UmsUpdateTo_3_2(context).Update();
            new UmsUpdateTo_3_3(context).Update();
            new UmsUpdateTo_4_0(context).Update();

            UmsGrantFullAccessRolePermissions.GrantMissingPermissions(context, fullAccessRoleIds);

            // Runs last, after the grant step.
            new UmsUpdateVersion(context).Update();
        }
    }
}
