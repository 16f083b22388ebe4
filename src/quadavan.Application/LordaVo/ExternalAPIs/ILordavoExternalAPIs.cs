/*
 * Contract for registering an API key, with the outcome reported as an ErrorCode, and for
 * deregistering it with no input.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.Entities.ExternalAPIs;
using quadavan.ServiceCore.Shared;

namespace quadavan.LordaVo.ExternalAPIs;

public interface ILordavoExternalAPIs : IApplicationService
{
    Task<ErrorCode> RegisterApiKey(RegisterApiInput input);
    Task DeregisterApiKey();
}
