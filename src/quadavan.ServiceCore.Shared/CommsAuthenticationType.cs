/*
 * Two authentication modes for a comms link; SecurityPassword (0) is the default.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum CommsAuthenticationType
    {
        SecurityPassword = 0,
        Authentication = 1
    }
}
