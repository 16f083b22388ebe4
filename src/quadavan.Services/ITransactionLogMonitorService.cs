/*
 * Contract implemented by TransactionLogMonitorService, whose RunAsync starts its timed
 * maintenance work.
 */
using System.Threading.Tasks;
using quadavan.ServiceCore;

namespace quadavan.Services
{
    public interface ITransactionLogMonitorService 
    {
        Task RunAsync();
    }
}
