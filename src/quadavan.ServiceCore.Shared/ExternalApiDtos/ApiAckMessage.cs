/*
 * Acknowledgement message that adds a numeric response code and a reason text to the shared
 * header.
 */
namespace quadavan.ExternalApiDtos
{
	public class ApiAckMessage : ApiMessageHeader
	{
		public int ResponseCode { get; set; }
		public string Reason { get; set; }
	}
}
