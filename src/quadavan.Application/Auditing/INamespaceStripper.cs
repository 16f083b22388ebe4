/*
 * Contract that takes a service name and returns it with its namespace removed.
 */
namespace quadavan.Auditing
{
    public interface INamespaceStripper
    {
        string StripNameSpace(string serviceName);
    }
}
