/*
 * Contract for the current session: fetch login information for a given api string, and update the
 * user's sign-in token.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using quadavan.Sessions.Dto;

namespace quadavan.Sessions
{
    public interface ISessionAppService : IApplicationService, ITransientDependency
    {
        Task<GetCurrentLoginInformationsOutput> GetCurrentLoginInformations(string api);

        Task<UpdateUserSignInTokenOutput> UpdateUserSignInToken();
    }
}
