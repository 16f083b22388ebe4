/*
 * Response envelope pairing a status code with an integer return value and a message.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan
{
    public class ApiResponse
    {
        public StatusCode StatusCode { get; set; }
        public int ReturnValue { get; set; }
        public string Message { get; set; }
    }
}
