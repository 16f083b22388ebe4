/*
 * Declares two asynchronous invoice operations: reading invoice details through a long-keyed
 * EntityDto and creating an invoice from a CreateInvoiceDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.MultiTenancy.Accounting.Dto;

namespace quadavan.MultiTenancy.Accounting
{
    public interface IInvoiceAppService
    {
        Task<InvoiceDto> GetInvoiceInfo(EntityDto<long> input);

        Task CreateInvoice(CreateInvoiceDto input);
    }
}
