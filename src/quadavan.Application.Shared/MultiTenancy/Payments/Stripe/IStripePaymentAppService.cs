/*
 * Contract for Stripe payments: create a payment session that is returned as a string, confirm a
 * payment, and read the Stripe configuration synchronously.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using quadavan.MultiTenancy.Payments.Stripe.Dto;

namespace quadavan.MultiTenancy.Payments.Stripe
{
    public interface IStripePaymentAppService : IApplicationService, ITransientDependency
    {
        Task ConfirmPayment(StripeConfirmPaymentInput input);

        StripeConfigurationDto GetConfiguration();

        Task<string> CreatePaymentSession(StripeCreatePaymentSessionInput input);
    }
}
