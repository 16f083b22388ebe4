/*
 * Returns a stored webhook event to users who hold the webhook-subscription permission, loading it
 * by id within the current session's tenant.
 */
using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Webhooks;
using quadavan.Authorization.Roles;

namespace quadavan.WebHooks
{
    [AbpAuthorize("Pages.Administration.WebhookSubscription")]
    public class WebhookEventAppService : quadavanAppServiceBase, IWebhookEventAppService
    {
        private readonly IWebhookEventStore _webhookEventStore;

        public WebhookEventAppService(IWebhookEventStore webhookEventStore)
        {
            _webhookEventStore = webhookEventStore;
        }

        public async Task<WebhookEvent> Get(string id)
        {
            // Guid.Parse throws FormatException when the id is not a well-formed GUID.
            return await _webhookEventStore.GetAsync(AbpSession.TenantId, Guid.Parse(id));
        }
    }
}
