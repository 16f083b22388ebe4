using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

/// <summary>
/// Priority VideoService raises its status events with: Current, the status-changed priority, so
/// the event shows as the device's present state.
/// </summary>
internal enum EventFilterStatusType : byte
{
    Current = (byte)RawEventPriority.StatusChanged
}
