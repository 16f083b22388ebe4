/*
 * Logs the seeded tenant admin in to the Default tenant, once with the default password and once
 * with a wrong one, and checks both results.
 */
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Uow;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using Xunit;

namespace quadavan.Tests.Core
{
    [Collection(CoreDatabaseCollection.Name)]
    public class LogInManagerTests : CoreTestBase
    {
        [Fact]
        public async Task Seeded_tenant_admin_logs_in_with_its_password_and_not_with_another()
        {
            var logInManager = Resolve<LogInManager>();
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();

            // Both login attempts run in one unit of work, which completes before the results are
            // checked.
            using (var uow = unitOfWorkManager.Begin())
            {
                var success = await logInManager.LoginAsync(AbpUserBase.AdminUserName, User.DefaultPassword, "Default");
                // Same user and tenant as the first attempt, so only the password differs.
                var wrongPassword = await logInManager.LoginAsync(AbpUserBase.AdminUserName, "not-the-password", "Default");
                await uow.CompleteAsync();

                Assert.Equal(AbpLoginResultType.Success, success.Result);
                Assert.Equal(AbpUserBase.AdminUserName, success.User.UserName);
                Assert.Equal("Default", success.Tenant.TenancyName);
                // A wrong password must give InvalidPassword, not a generic failure or an
                // unknown-user result.
                Assert.Equal(AbpLoginResultType.InvalidPassword, wrongPassword.Result);
            }
        }
    }
}
