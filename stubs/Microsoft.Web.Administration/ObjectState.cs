// Stand-in for the Microsoft.Web.Administration package (IIS, not on this machine): the run state of a site or application pool.
namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4,
    }
}
