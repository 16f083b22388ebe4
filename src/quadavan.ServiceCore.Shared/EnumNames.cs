using System.Collections.Concurrent;
using System.Reflection;

namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Several shared enums give one number more than one name (aliases such as DeviceType.CONTROLLER =
/// Controller). For such a value Enum.ToString() returns whichever name the runtime's binary search
/// over the values sorted by number lands on, not the first one. Callers that use the name as a
/// localization, resource or permission key take the name the value was declared under first.
/// </summary>
public static class EnumNames
{
    private static readonly ConcurrentDictionary<Enum, string> _declaredNames = new();

    public static string DeclaredName(this Enum value)
    {
        return _declaredNames.GetOrAdd(value, v => v.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(f => f.GetValue(null).Equals(v))?.Name ?? v.ToString());
    }
}
