/*
 * Base for external-API application services: it keeps the injected API service manager and gives
 * subclasses one check that rejects callers not registered for a given API type.
 */
using quadavan.Service;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;

namespace quadavan.LordaVo.ExternalAPIs
{
    public abstract class ExternalApiAppServiceBase : LordavoAppServiceBase
    {
        protected readonly IApiServiceManager _apiServiceManager;

        public ExternalApiAppServiceBase(IApiServiceManager apiServiceManager) : base()
        {
            _apiServiceManager = apiServiceManager;

        }

        protected async Task AuthorisationCheckAsync(ApiType apiType)
        {
            // AbpSession.UserId.Value throws if the session has no user; an unregistered user gets
            // a LordavoException with code 401, which HttpGlobalExceptionFilter uses as the HTTP
            // status.
            if (!await _apiServiceManager.IsApiUserRegistered(AbpSession.UserId.Value, apiType))
            {
                throw new LordavoException(401, L("UnauthorisedAction"));
            }
        }
    }
}
