/*
 * Contract for a host that is started by calling its single RunAsync method.
 */
namespace quadavan.ServiceCore
{
    public interface IWmsPlusServiceHost
    {
        System.Threading.Tasks.Task RunAsync();
    }
}
