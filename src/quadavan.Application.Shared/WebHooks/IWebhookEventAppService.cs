/*
 * Contract to fetch one ABP WebhookEvent by its string id.
 */
using System.Threading.Tasks;
using Abp.Webhooks;

namespace quadavan.WebHooks
{
    public interface IWebhookEventAppService
    {
        Task<WebhookEvent> Get(string id);
    }
}
