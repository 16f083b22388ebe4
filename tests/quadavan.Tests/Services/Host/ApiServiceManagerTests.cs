/*
 * Seeds an operator row and a device row straight through a fresh database context, then calls the
 * resolved IApiServiceManager inside a unit of work set to tenant 1. The device's Identity is the
 * key an API is configured with, so a registration can be stopped at the operator check, the key
 * lookup or the licence check, each with its own error code.
 */
using System;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Service;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// The external API registration (ApiServiceManager, the singleton the app services resolve): an
    /// API key registers only for an external-API operator, for a configured API, within the licence.
    /// </summary>
    [Collection(ServicesHostCollection.Name)]
    public class ApiServiceManagerTests
    {
        private readonly ServicesHostFixture _fixture;

        public ApiServiceManagerTests(ServicesHostFixture fixture)
        {
            _fixture = fixture;
        }

        private static void AddOperator(long userId, bool externalApi, string apiKey)
        {
            // The rows are saved through their own context, outside the unit of work, before the
            // manager reads them.
            using var db = quadavanServiceDbContext.CreateDbContext();
            db.Operators.Add(new Operator { TenantId = 1, UserId = userId, IsExternalAPI = externalApi });
            // The device type is the ApiType value cast to DeviceType, and Identity holds the key
            // that RegisterApiKey is compared with.
            db.Devices.Add(new Device { TenantId = 1, Type = (DeviceType)ApiType.AlarmRx, Identity = apiKey, Name = "Alarm receiver " + userId, Enabled = true });
            db.SaveChanges();
        }

        /// <summary>As in an app service call of tenant 1's operator.</summary>
        private async Task<T> InTenant<T>(Func<IApiServiceManager, Task<T>> call)
        {
            var unitOfWorkManager = _fixture.Resolve<IUnitOfWorkManager>();
            using var uow = unitOfWorkManager.Begin();
            // The tenant filter applies only inside this SetTenantId scope, and the unit of work
            // is completed before returning so the call's changes are kept.
            using (unitOfWorkManager.Current.SetTenantId(1))
            {
                var result = await call(_fixture.Resolve<IApiServiceManager>());
                await uow.CompleteAsync();
                return result;
            }
        }

        [Fact]
        public async Task Only_an_external_API_operator_can_register_a_key()
        {
            // Each test uses its own user id and key, so one test's rows cannot match another's.
            AddOperator(7001, externalApi: false, apiKey: "key-7001");

            Assert.Equal(ErrorCode.InvalidApiUser, await InTenant(m => m.RegisterApiKey(7001, "key-7001")));
            Assert.False(await InTenant(m => m.IsApiUserRegistered(7001, ApiType.AlarmRx)));
        }

        [Fact]
        public async Task Without_a_licence_for_the_API_the_key_is_refused()
        {
            AddOperator(7002, externalApi: true, apiKey: "key-7002");

            // A key that no device holds fails at the API lookup. The configured key gets past
            // that and is refused at the licence check.
            Assert.Equal(ErrorCode.ApiNotEnabled, await InTenant(m => m.RegisterApiKey(7002, "no-such-key")));
            Assert.Equal(ErrorCode.ApiLicenseNotAvailable, await InTenant(m => m.RegisterApiKey(7002, "key-7002")));
            Assert.False(await InTenant(m => m.IsApiUserRegistered(7002, ApiType.AlarmRx)));
        }
    }
}
