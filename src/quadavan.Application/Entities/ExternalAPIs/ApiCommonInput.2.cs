/*
 * Input for external API calls: the shared listing input plus an optional controller id.
 */
using quadavan.Entities.Dtos;

namespace quadavan.Entities.ExternalAPIs
{
    public class ApiCommonInput : GetAllCommonsInput
    {
        public int? ControllerId {  get; set; }
    }
}
