/*
 * Declares registration of an API key, which reports its result as an ErrorCode, and a
 * deregistration that takes no input.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;
using quadavan.Entities.ExternalAPIs;
using quadavan.ServiceCore.Shared;

namespace quadavan.LordaVo.ExternalAPIs
{
    public interface ILordavoExternalAPIs : IApplicationService, ITransientDependency
    {
        Task<ErrorCode> RegisterApiKey(RegisterApiInput input);
        Task DeregisterApiKey();
    }
}
