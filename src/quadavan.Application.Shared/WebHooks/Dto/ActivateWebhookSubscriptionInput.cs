/*
 * Input pairing a webhook subscription Guid with an IsActive flag.
 */
using System;

namespace quadavan.WebHooks.Dto
{
    public class ActivateWebhookSubscriptionInput
    {
        public Guid SubscriptionId { get; set; }
        public bool IsActive { get; set; }
    }
}
