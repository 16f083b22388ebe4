/*
 * OR/AND join rule that JSON writes as the member name, not a number.
 */
using System.Text.Json.Serialization;


namespace quadavan.ServiceCore.Shared
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OperationLogic
    {
        OR = 0,
        AND = 1
    }
}
