/*
 * Input naming a webhook event by an id held as a string.
 */
namespace quadavan.WebHooks.Dto
{
    public class GetAllSendAttemptsOfWebhookEventInput
    {
        public string Id { get; set; }
    }
}
