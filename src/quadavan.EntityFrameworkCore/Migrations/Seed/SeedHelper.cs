using System;
using System.Transactions;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Migrations.Seed.Host;
using quadavan.Migrations.Seed.Tenants;

namespace quadavan.Migrations.Seed;

public static class SeedHelper
{
     public static void SeedHostDb(IIocResolver iocResolver)
     {
         // Runs the seed inside a unit of work so the context comes from the host side of the
         // multi-tenant setup.
         WithDbContext<quadavanDbContext>(iocResolver, SeedHostDb);
     }

     public static void SeedHostDb(quadavanDbContext context)
     {
         // Stops the context from stamping the current tenant on new rows, so host rows keep their
         // own TenantId.
         context.SuppressAutoSetTenantId = true;

         // The given migrations are partial and written for SQL Server; elsewhere the schema comes
         // from the model.
         if (!context.Database.IsSqlServer())
         {
             context.Database.EnsureModelCreated();
         }

         //Host seed
         new InitialHostDbBuilder(context).Create();

         //Default tenant seed (in host database).
         new DefaultTenantBuilder(context).Create();
         // Tenant id 1 is passed as a fixed value and assumes the default tenant created just
         // above gets Id 1.
         new TenantRoleAndUserBuilder(context, 1).Create();

         //Lordavo Host seed
         LordavoSeedHostDb(context);
     }

     private static void WithDbContext<TDbContext>(IIocResolver iocResolver, Action<TDbContext> contextAction)
         where TDbContext : DbContext
     {
         using (var uowManager = iocResolver.ResolveAsDisposable<IUnitOfWorkManager>())
         {
             // Suppresses any ambient transaction, so each SaveChanges and raw SQL statement
             // commits on its own; a failure partway leaves earlier steps applied.
             using (var uow = uowManager.Object.Begin(TransactionScopeOption.Suppress))
             {
                 var context = uowManager.Object.Current.GetDbContext<TDbContext>(MultiTenancySides.Host);

                 contextAction(context);

                 // Without Complete the unit of work is treated as failed when disposed.
                 uow.Complete();
             }
         }
     }

     private static void LordavoSeedHostDb(quadavanDbContext context)
     {
         new UmsDefaultTenantBuilder(context, 1).Create();
         // Runs after the default tenant data exists, because the update steps read regions and
         // devices.
         UpdateHostDb(context);
     }

     private static void UpdateHostDb(quadavanDbContext context)
     {
         // The update steps are T-SQL upgrades of older SQL Server databases; a database created
         // from the current model has nothing to upgrade.
         if (!context.Database.IsSqlServer())
         {
             return;
         }

         // Order matters: each step reads the stored version and skips itself once it is reached,
         // and UmsUpdateVersion must run last or the later steps would be skipped on the next
         // start.
         new UmsUpdate1_2_To_2_2(context).Update();
         new UmsUpdateTo_3_0(context).Update();
         new UmsUpdateTo_3_2(context).Update();
         new UmsUpdateTo_3_3(context).Update();
         new UmsUpdateVersion(context).Update();
     }
}
