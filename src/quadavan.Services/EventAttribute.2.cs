/*
 * Marks an event class with a CosType and EventCode. AllowMultiple lets one class claim several
 * CosTypes, and subclasses do not inherit the mark.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class EventAttribute : Attribute
    {
        public EventAttribute(CosType cosType,
                              EventCode eventCode)
        {
            EventIndex = cosType;
            EventCode = eventCode;
        }

        public CosType EventIndex { get; set; }

        public EventCode EventCode { get; set; }
    }
}
