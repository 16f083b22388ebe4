/*
 * Adds an optional nullable ControllerId to the fields inherited from GetAllCommonsInput.
 */
using quadavan.Entities.Dtos;

namespace quadavan.Entities.ExternalAPIs;

public class ApiCommonInput : GetAllCommonsInput
{
    public int? ControllerId { get; set; }
}
