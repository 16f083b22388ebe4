namespace quadavan.ServiceCore.Shared;

/// <summary>
/// Selects the kind of entity a MELLALIO maps to.
/// </summary>
public enum MELLALIOMapType
{
    Cardholder,
    UAG
}
