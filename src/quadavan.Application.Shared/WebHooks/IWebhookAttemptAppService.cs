/*
 * Contract for reading webhook send attempts, either all of them as a paged result or those of one
 * webhook event as a list.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.WebHooks.Dto;

namespace quadavan.WebHooks
{
    /// <summary>
    /// It does not extend IApplicationService or ITransientDependency, so ABP's conventional
    /// registration does not come from this interface.
    /// </summary>
    public interface IWebhookAttemptAppService
    {
        Task<PagedResultDto<GetAllSendAttemptsOutput>> GetAllSendAttempts(GetAllSendAttemptsInput input);


        Task<ListResultDto<GetAllSendAttemptsOfWebhookEventOutput>> GetAllSendAttemptsOfWebhookEvent(GetAllSendAttemptsOfWebhookEventInput input);
    }
}
