/*
 * Subscription list row with a Guid Id, a target URI, an active flag and a Webhooks string list.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.WebHooks.Dto
{
    public class GetAllSubscriptionsOutput : EntityDto<Guid>
    {
        public string WebhookUri { get; set; }

        public bool IsActive { get; set; }

        public List<string> Webhooks { get; set; }
    }
}
