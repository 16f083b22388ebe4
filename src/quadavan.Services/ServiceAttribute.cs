/*
 * Marks a handler class with a request type it serves; it can be repeated for several types and is
 * not inherited.
 */
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
        public IpcMsgType RequestServiceType { get; set; }

        public ServiceAttribute(IpcMsgType requestServiceType)
        {
            RequestServiceType = requestServiceType;
        }
    }
}
