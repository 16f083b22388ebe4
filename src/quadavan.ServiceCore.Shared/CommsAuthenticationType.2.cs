/*
 * Two ways comms can be authenticated, pinned explicitly to 0 and 1.
 */
namespace quadavan.ServiceCore.Shared;

public enum CommsAuthenticationType
{
    SecurityPassword = 0
  , Authentication = 1
}
