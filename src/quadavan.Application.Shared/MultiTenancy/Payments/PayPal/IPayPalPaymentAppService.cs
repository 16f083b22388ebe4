/*
 * Contract for PayPal payments: confirm a stored payment against a PayPal order id, and read the
 * PayPal configuration synchronously.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using quadavan.MultiTenancy.Payments.PayPal.Dto;

namespace quadavan.MultiTenancy.Payments.PayPal
{
    public interface IPayPalPaymentAppService : IApplicationService, ITransientDependency
    {
        Task ConfirmPayment(long paymentId, string paypalOrderId);

        PayPalConfigurationDto GetConfiguration();
    }
}
