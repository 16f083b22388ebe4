/*
 * One send attempt of a webhook event: target URI, subscription, response body and status, and
 * timestamps.
 */
using System;
using System.Net;

namespace quadavan.WebHooks.Dto
{
    public class GetAllSendAttemptsOfWebhookEventOutput
    {
        public Guid Id { get; set; }

        public string WebhookUri { get; set; }

        public Guid WebhookSubscriptionId { get; set; }

        public string Response { get; set; }

        /// <summary>
        /// Nullable, so an attempt can carry no status code.
        /// </summary>
        public HttpStatusCode? ResponseStatusCode { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime? LastModificationTime { get; set; }
    }
}
