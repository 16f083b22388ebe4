/*
 * Paged input naming a subscription by an id held as a string, not a Guid.
 */
using quadavan.Dto;

namespace quadavan.WebHooks.Dto
{
    public class GetAllSendAttemptsInput : PagedInputDto
    {
        public string SubscriptionId { get; set; }
    }
}
