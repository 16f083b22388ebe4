/*
 * Lets the signed-in user bind or unbind an API key through the shared API service manager.
 * Registration first looks for a device of an active API type whose identity equals the key. If
 * none exists, or the record is disabled, it throws an unauthorized-access error. Only then does
 * it pass the current user id and key to the manager and return the manager's error code.
 * Deregistration goes straight to the manager with the user id.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.ExternalAPIs;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.LordaVo.ExternalAPIs
{
    [AbpAuthorize]
    public class LordavoExternalAPIs : ExternalApiAppServiceBase, ILordavoExternalAPIs
    {
        private readonly IRepository<Device> _deviceRepository;

        public LordavoExternalAPIs(IApiServiceManager apiServiceManager,
                                  IRepository<Device> deviceRepository)
        : base(apiServiceManager)
        {
            _deviceRepository = deviceRepository;
        }

        public async Task DeregisterApiKey()
        {
            // UserId.Value throws InvalidOperationException when no user is signed in; the
            // class-level authorization attribute is what keeps a user present here.
            await _apiServiceManager.DeregisterApiKey(AbpSession.UserId.Value);
        }

        [HttpPost]
        public async Task<ErrorCode> RegisterApiKey(RegisterApiInput input)
        {
            var apiInfo = await _deviceRepository.FirstOrDefaultAsync(x => (x.Type == DeviceType.ActiveApiDevice || 
                                                                           x.Type == DeviceType.ActiveApiAppDevice) && x.Identity == input.ApiKey);

            if (apiInfo == null)
            {
                throw new LordavoException((int)ErrorCode.UnauthorizedAccess, L("UnauthorisedAction"));
            }

            // Enabled is nullable, and a null value counts as disabled.
            if (apiInfo.Enabled == null || apiInfo.Enabled == false)
            {
                throw new LordavoException((int)ErrorCode.UnauthorizedAccess, L("ApiRecordIsDisabled"));
            }

            return await _apiServiceManager.RegisterApiKey(AbpSession.UserId.Value, input.ApiKey);
        }
    }
}
