/*
 * Data carrier whose only content is one long subscription payment identifier.
 */
namespace quadavan.MultiTenancy.Accounting.Dto
{
    public class CreateInvoiceDto
    {
        public long SubscriptionPaymentId { get; set; }
    }
}
