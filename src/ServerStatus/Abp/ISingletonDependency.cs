// Stand-in for Abp's Abp.Dependency.ISingletonDependency marker: the Abp package served here (10.5.1) is for net9.0 only, and this monitor is net48 under Mono. Nothing in the monitor registers classes by it.
namespace Abp.Dependency
{
    public interface ISingletonDependency
    {
    }
}
