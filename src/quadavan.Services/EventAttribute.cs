/*
 * Tags a BaseCosEvent subclass with the CosType it handles and the EventCode passed to its
 * constructor; repeatable, and not inherited by subclasses.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class EventAttribute : Attribute
{
    public EventAttribute(CosType cosType, EventCode eventCode)
    {
        EventIndex = cosType;
        EventCode = eventCode;
    }

    public CosType EventIndex { get; set; }
    public EventCode EventCode { get; set; }
}
