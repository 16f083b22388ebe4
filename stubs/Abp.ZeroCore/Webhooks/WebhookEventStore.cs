// Stand-in for the Abp.ZeroCore package (not served here): ABP's IWebhookEventStore on the database (AbpWebhookEvents).
using System;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;

namespace Abp.Webhooks
{
    /// <summary>Keeps the webhook events that were published (registered by AbpZeroCoreModule in place of ABP's null store).</summary>
    public class WebhookEventStore : IWebhookEventStore
    {
        private readonly IRepository<WebhookEvent, Guid> _webhookEventRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public WebhookEventStore(IRepository<WebhookEvent, Guid> webhookEventRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _webhookEventRepository = webhookEventRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual async Task<Guid> InsertAndGetIdAsync(WebhookEvent webhookEvent)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                Guid id;
                using (_unitOfWorkManager.Current.SetTenantId(webhookEvent.TenantId))
                {
                    id = await _webhookEventRepository.InsertAndGetIdAsync(webhookEvent);
                }

                await uow.CompleteAsync();
                return id;
            }
        }

        public virtual Guid InsertAndGetId(WebhookEvent webhookEvent)
        {
            return AsyncHelper.RunSync(() => InsertAndGetIdAsync(webhookEvent));
        }

        public virtual async Task<WebhookEvent> GetAsync(int? tenantId, Guid id)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                WebhookEvent webhookEvent;
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    webhookEvent = await _webhookEventRepository.GetAsync(id);
                }

                await uow.CompleteAsync();
                return webhookEvent;
            }
        }

        public virtual WebhookEvent Get(int? tenantId, Guid id)
        {
            return AsyncHelper.RunSync(() => GetAsync(tenantId, id));
        }
    }
}
