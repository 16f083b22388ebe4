using System.Text.Json;
using System.Text.Json.Serialization;

namespace quadavan.Entities.Common
{
    /// <summary>
    /// Assign is 0, so an unset ListOperationType reads as Assign.
    /// </summary>
    public enum ListOperationType
    {
        Assign,
        Unassign,
        // Other names of the members above.
        ADD = Assign,
        REMOVE = Unassign
    }
}
